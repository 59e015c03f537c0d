/*
 * Turns the three authentication callbacks of the base listener into public C# events, raising
 * each only when it has subscribers, and drops all subscribers on managed disposal.
 */
namespace Galaxy {
	public sealed class AuthListener : IAuthListener {
		public event EventHandler_Success OnSuccess;
		public event EventHandler_Failure OnFailure;
		public event EventHandler_Lost OnLost;

		protected override void Event_OnAuthSuccess()
		{
			if (OnSuccess != null) {
				OnSuccess();
			}
		}

		protected override void Event_OnAuthFailure(FailureReason reason)
		{
			if (OnFailure != null) {
				OnFailure(reason);
			}
		}

		protected override void Event_OnAuthLost()
		{
			if (OnLost != null) {
				OnLost();
			}
		}

		internal override void Dispose (bool disposing)
		{
			if (!disposed) {
				if (disposing) {
					// Clean managed resources
					OnSuccess = null;
					OnFailure = null;
					OnLost	  = null;

				}
				// Runs only on the first disposal, after the events have been cleared.
				base.Dispose (disposing);
			}
		}
	}
}
