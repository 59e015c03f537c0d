/*
 * Raises the OnDataChanged event with the changed user's GalaxyID and state change value when the
 * base listener reports a persona data change, and clears subscribers on managed disposal.
 */
namespace Galaxy {
	public sealed class PersonaDataChangedListener : IPersonaDataChangedListener {
		public event EventHandler_Changed OnDataChanged;

		internal override void Dispose (bool disposing)
		{
			if (!disposed) {
				if (disposing) {
					// Clean managed resources
					OnDataChanged = null;
				}
			}
			base.Dispose (disposing);
		}

		protected override void Event_OnPersonaDataChanged(GalaxyID galaxyID,
			PersonaStateChange personaStateChange) {
			if (OnDataChanged != null) {
				OnDataChanged(galaxyID,
					personaStateChange);
			}
		}
	}
}
