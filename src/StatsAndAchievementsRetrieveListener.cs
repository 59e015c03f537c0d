/*
 * Forwards the base listener's retrieve success and failure callbacks, each carrying the user's
 * GalaxyID, to the public OnSuccess and OnFailure events when they have subscribers, and clears
 * both events on managed disposal.
 */
namespace Galaxy {
	public sealed class StatsAndAchievementsRetrieveListener : IStatsAndAchievementsRetrieveListener {
		public event EventHandler_Success OnSuccess;
		public event EventHandler_Failure OnFailure;

		internal override void Dispose (bool disposing)
		{
			if (!disposed) {
				if (disposing) {
					// Clean managed resources
					OnSuccess = null;
					OnFailure = null;
				}
				base.Dispose (disposing);
			}
		}

		protected override void Event_OnSuccess(GalaxyID userID) {
			if (OnSuccess != null) {
				OnSuccess(userID);
			}
		}

		protected override void Event_OnFailure(GalaxyID userID,
			FailureReason failureReason) {
			if (OnFailure != null) {
				OnFailure(userID,
					failureReason);
			}
		}
	}
}
