/*
 * Tests leaderboards on two boards defined in the server data: lap, sorted ascending and shown as
 * seconds, and points, sorted descending. Ann posts through GalaxyAPI. A second instance signs in
 * other logins one after another and posts their scores. The names and ids maps turn each GalaxyID
 * back into a login, so the entries are compared as "rank login score" strings. Entries calls
 * ProcessData before it reads, so every request made just before it is delivered there.
 */
using System.Collections.Generic;
using Xunit;

namespace Galaxy.Tests
{
	public class LeaderboardTests : GalaxyTest
	{
		/// <summary>
		/// Ids map to logins for printing entries, and logins map to ids for requests around or for
		/// given users.
		/// </summary>
		private readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
		private readonly Dictionary<string, GalaxyID> ids = new Dictionary<string, GalaxyID>();

		/// <summary>
		/// Defines an ascending and a descending board, signs ann in on GalaxyAPI and keeps a second
		/// instance for the other users' scores.
		/// </summary>
		private IGalaxy Boards()
		{
			// Each record holds the kind, the board name, the sort order, the display type and the
			// display name.
			Server("leaderboard\tlap\tascending\tseconds\tFastest Lap", "leaderboard\tpoints\tdescending\tnumber\tMost Points");
			Known("ann", SignedIn("ann").GetGalaxyID());
			return OtherSignedIn("bob");
		}

		private void Known(string login, GalaxyID id)
		{
			names[id.ToUint64()] = login;
			ids[login] = id;
		}

		private void Post(IGalaxy other, string login, string board, int score)
		{
			// Signing in again on the same instance lets one instance post for many users, one
			// after another.
			other.GetUser().SignIn(login, "password");
			other.ProcessData();
			Known(login, other.GetUser().GetGalaxyID());
			other.GetStats().SetLeaderboardScore(board, score);
		}

		/// <summary>
		/// Delivers the requested entries and reads them as "rank login score" until the first
		/// index past the last.
		/// </summary>
		private List<string> Entries()
		{
			GalaxyAPI.ProcessData();
			var read = new List<string>();
			for (uint i = 0; ; i++) {
				GalaxyAPI.Stats().GetRequestedLeaderboardEntry(i, out uint rank, out int score, out GalaxyID user);
				if (rank == 0)
					return read;
				// Every user in the result must already be in names, or the lookup throws; Known
				// adds each poster.
				read.Add(rank + " " + names[user.ToUint64()] + " " + score);
			}
		}

		[Fact]
		public void PostsScoresAndReadsRankedEntries()
		{
			IGalaxy other = Boards();
			IStats stats = GalaxyAPI.Stats();
			stats.RequestLeaderboards();
			GalaxyAPI.ProcessData();
			Assert.Equal("Fastest Lap", stats.GetLeaderboardDisplayName("lap"));
			Assert.Equal(LeaderboardSortMethod.LEADERBOARD_SORT_METHOD_ASCENDING, stats.GetLeaderboardSortMethod("lap"));
			Assert.Equal(LeaderboardDisplayType.LEADERBOARD_DISPLAY_TYPE_TIME_SECONDS, stats.GetLeaderboardDisplayType("lap"));
			Assert.Equal(LeaderboardSortMethod.LEADERBOARD_SORT_METHOD_DESCENDING, stats.GetLeaderboardSortMethod("points"));

			stats.SetLeaderboardScore("lap", 30);
			Post(other, "bob", "lap", 20);
			Post(other, "cid", "lap", 40);
			stats.RequestLeaderboardEntriesGlobal("lap", 0, 9);
			// On an ascending board the lowest time ranks first, so 20, 30 and 40 become ranks 1,
			// 2 and 3.
			Assert.Equal(new[] { "1 bob 20", "2 ann 30", "3 cid 40" }, Entries());

			// Reading one index past the three entries gives rank 0, score 0, an invalid id and
			// INVALID_ARGUMENT.
			GalaxyAPI.Stats().GetRequestedLeaderboardEntry(3, out uint rank, out int score, out GalaxyID user);
			Assert.Equal(0u, rank);
			Assert.Equal(0, score);
			Assert.False(user.IsValid());
			Assert.Equal(ErrorType.INVALID_ARGUMENT, GalaxyAPI.GetError().GetErrorType());
		}

		[Fact]
		public void OnlyABetterScoreIsKeptUnlessForced()
		{
			Boards();
			IStats stats = GalaxyAPI.Stats();
			// A worse score is dropped: 35 is worse than 30 on the ascending lap board, and 5 is
			// worse than 10 on the descending points board.
			stats.SetLeaderboardScore("lap", 30);
			stats.SetLeaderboardScore("lap", 35);
			stats.SetLeaderboardScore("points", 10);
			stats.SetLeaderboardScore("points", 5);
			// The range 0 to 0 asks for only the first entry.
			stats.RequestLeaderboardEntriesGlobal("lap", 0, 0);
			Assert.Equal(new[] { "1 ann 30" }, Entries());
			stats.RequestLeaderboardEntriesGlobal("points", 0, 0);
			Assert.Equal(new[] { "1 ann 10" }, Entries());

			stats.SetLeaderboardScore("lap", 25);
			stats.SetLeaderboardScore("points", 15);
			stats.RequestLeaderboardEntriesGlobal("points", 0, 0);
			Assert.Equal(new[] { "1 ann 15" }, Entries());
			// The third argument, true, forces 50 onto the board even though it is worse than the
			// kept lap score.
			stats.SetLeaderboardScore("lap", 50, true);
			stats.RequestLeaderboardEntriesGlobal("lap", 0, 0);
			Assert.Equal(new[] { "1 ann 50" }, Entries());
		}

		[Fact]
		public void EachRequestKindSelectsItsEntries()
		{
			IGalaxy other = Boards();
			IStats stats = GalaxyAPI.Stats();
			// The resulting points order is cid 30, bob 20, dan 20, ann 10 and eve 5, with bob
			// expected ahead of dan at the tie.
			Post(other, "bob", "points", 20);
			Post(other, "cid", "points", 30);
			Post(other, "dan", "points", 20);
			stats.SetLeaderboardScore("points", 10);
			Post(other, "eve", "points", 5);

			// Indices 1 to 3 are zero-based and inclusive, so ranks 2 to 4 come back.
			stats.RequestLeaderboardEntriesGlobal("points", 1, 3);
			Assert.Equal(new[] { "2 bob 20", "3 dan 20", "4 ann 10" }, Entries());
			// This asks for two entries before ann (rank 4) and one after her, giving ranks 2 to
			// 5.
			stats.RequestLeaderboardEntriesAroundUser("points", 2, 1, ids["ann"]);
			Assert.Equal(new[] { "2 bob 20", "3 dan 20", "4 ann 10", "5 eve 5" }, Entries());
			// Three entries before bob at rank 2 would go past the top, so only ranks 1 and 2 are
			// returned.
			stats.RequestLeaderboardEntriesAroundUser("points", 3, 0, ids["bob"]);
			Assert.Equal(new[] { "1 cid 30", "2 bob 20" }, Entries());
			// Entries come back in rank order, not in the order of the id array.
			stats.RequestLeaderboardEntriesForUsers("points", new[] { ids["eve"], ids["cid"] });
			Assert.Equal(new[] { "1 cid 30", "5 eve 5" }, Entries());
		}
	}
}
