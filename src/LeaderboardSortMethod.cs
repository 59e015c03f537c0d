/*
 * Sort orders: none, ascending, descending; NONE is the zero default.
 */
namespace Galaxy
{
	public enum LeaderboardSortMethod
	{
		LEADERBOARD_SORT_METHOD_NONE,
		LEADERBOARD_SORT_METHOD_ASCENDING,
		LEADERBOARD_SORT_METHOD_DESCENDING
	}
}
