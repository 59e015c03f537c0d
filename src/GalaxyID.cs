/*
 * Wraps a 64-bit user id in which 0 means unassigned; default(GalaxyID) and new GalaxyID() both
 * hold 0, so IsValid returns false for them.
 */
namespace Galaxy
{
	public struct GalaxyID
	{
		private const ulong UNASSIGNED_VALUE = 0uL;

		private ulong value;

		public GalaxyID(ulong _value = UNASSIGNED_VALUE)
		{
			value = _value;
		}

		public bool IsValid()
		{
			return (value != UNASSIGNED_VALUE);
		}

		public ulong ToUint64()
		{
			return value;
		}
	}
}
