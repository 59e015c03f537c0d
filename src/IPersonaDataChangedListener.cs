/*
 * Base for listeners told when a user's persona data changes. The constructor creates a native
 * listener, reads its type, and registers one StdCall callback that receives a raw ulong id and a
 * uint change mask. InternalOnPersonaDataChanged turns these into a GalaxyID and a
 * PersonaStateChange before calling the subclass. Dispose and DeleteInstance follow the same
 * pattern as the other listeners.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy
{
	public abstract class IPersonaDataChangedListener : IGalaxyListener
	{
		/// <summary>
		/// A flags enum, so one callback can report several changes: a mask of 3 casts to
		/// PERSONA_CHANGE_NAME | PERSONA_CHANGE_AVATAR, and 0 to PERSONA_CHANGE_NONE.
		/// </summary>
		[Flags]
		public enum PersonaStateChange
		{
			PERSONA_CHANGE_NONE = 0,
			PERSONA_CHANGE_NAME = 1,
			PERSONA_CHANGE_AVATAR = 2
		}

		public delegate void EventHandler_Changed(GalaxyID _userID, PersonaStateChange _personaStateChange);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void InternalEventHandler_Changed(ulong _userID, uint _personaStateChange);

		/// <summary>
		/// Held in a field so the marshalled delegate stays reachable while native code may call
		/// it; Dispose clears it only on the disposing path.
		/// </summary>
		private InternalEventHandler_Changed personaDataChangedInstance;

		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListener_CreatePersonaDataChangedListener();
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IListener_DeletePersonaDataChangedListener(IntPtr _iListener);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IListener_RegisterPersonaDataChangedListenerEvents(IntPtr _iListener,
			[MarshalAs(UnmanagedType.FunctionPtr)]InternalEventHandler_Changed _onPersonaDataChanged);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern uint _IListener_PersonaDataChangedListenerType();
		#endregion API methods (imports)

		protected abstract void Event_OnPersonaDataChanged(GalaxyID galaxyID, PersonaStateChange personaStateChange);

		internal IPersonaDataChangedListener()
		{
			instance = _IListener_CreatePersonaDataChangedListener();
			listenerType = _IListener_PersonaDataChangedListenerType();

			personaDataChangedInstance = InternalOnPersonaDataChanged;
			_IListener_RegisterPersonaDataChangedListenerEvents(instance, personaDataChangedInstance);
		}

		internal override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
                if (disposing)
				{
					personaDataChangedInstance = null;
				}

				base.Dispose(disposing);
			}
		}

		internal override void DeleteInstance()
        {
            if (instance != IntPtr.Zero)
            {
				_IListener_DeletePersonaDataChangedListener(instance);
				instance = IntPtr.Zero;
            }
        }

		/// <summary>
		/// Bit values the enum does not name survive the cast: a mask of 4 arrives as
		/// (PersonaStateChange)4.
		/// </summary>
		private void InternalOnPersonaDataChanged(ulong galaxyID, uint personaStateChange)
		{
			Event_OnPersonaDataChanged (new GalaxyID (galaxyID), (PersonaStateChange)personaStateChange);
		}
	}
}
