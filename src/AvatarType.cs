/*
 * Three avatar sizes, each in normal and high resolution.
 */
namespace Galaxy
{
	public enum AvatarType
	{
		SMALL,
		SMALL_HIGH_RESOLUTION,
		MEDIUM,
		MEDIUM_HIGH_RESOLUTION,
		LARGE,
		LARGE_HIGH_RESOLUTION
	};
}
