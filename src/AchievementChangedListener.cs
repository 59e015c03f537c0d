/*
 * Forwards each unlock callback from the base listener, with the achievement name, to OnUnlocked
 * subscribers, and clears them on explicit disposal.
 */
namespace Galaxy
{
	public sealed class AchievementChangedListener : IAchievementChangedListener
	{
		internal override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					OnUnlocked = null;
				}

				base.Dispose(disposing);
			}
		}
		
		protected override void Event_OnUnlocked(string name) { if (OnUnlocked != null) { OnUnlocked(name); } }

		public event EventHandler_Unlocked OnUnlocked;
	}
}
