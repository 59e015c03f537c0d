/*
 * Relays store outcomes from the base listener to OnSuccess or OnFailure subscribers, passing the
 * failure reason through unchanged; explicit disposal clears both events before base cleanup.
 */
namespace Galaxy
{
	public sealed class StatsAndAchievementsStoreListener : IStatsAndAchievementsStoreListener
	{
		internal override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Calls with disposing false leave both event fields untouched.
				if (disposing)
				{
					OnSuccess = null;
					OnFailure = null;
				}

				base.Dispose(disposing);
			}
		}
		
		protected override void Event_OnSuccess()       { if (OnSuccess   != null) { OnSuccess();       } }
		protected override void Event_OnFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason) { if (OnFailure != null) { OnFailure(failureReason); } }

		public event EventHandler_Success OnSuccess;
		public event EventHandler_Failure OnFailure;
	}
}
