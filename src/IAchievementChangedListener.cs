/*
 * Wraps a native achievement-changed listener. The constructor creates the native object, records
 * its listener type and registers a managed callback, so native unlock notifications arrive as an
 * ANSI name and are forwarded to the subclass's Event_OnUnlocked. DeleteInstance frees the native
 * object and zeroes the handle, and Dispose releases the managed delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy {
	public abstract class IAchievementChangedListener : IGalaxyListener {
		[DllImport("GalaxyNative")]
		private extern static IntPtr _IListener_CreateAchievementChangedListener();

		[DllImport("GalaxyNative")]
		private extern static void _IListener_DeleteAchievementChangedListener(IntPtr _intPtr);

		[DllImport("GalaxyNative")]
		private extern static void _IListener_RegisterAchievementChangedListenerEvents(IntPtr _iListener,
			[MarshalAs(UnmanagedType.FunctionPtr)] InternalEventHandler_Unlocked _onAchievementUnlocked);

		[DllImport("GalaxyNative")]
		private extern static uint _IListener_AchievementChangedListenerType();

		public delegate void EventHandler_Unlocked(String _name);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void InternalEventHandler_Unlocked([MarshalAs(UnmanagedType.LPStr)] String _name);

		protected abstract void Event_OnUnlocked(string name);

		/// <summary>
		/// Holding the callback in a field keeps the delegate reachable while native code holds the
		/// function pointer made from it.
		/// </summary>
		private InternalEventHandler_Unlocked onUnlockedInstance;

		internal IAchievementChangedListener()
		{
			instance = _IListener_CreateAchievementChangedListener();
			listenerType = _IListener_AchievementChangedListenerType();

			onUnlockedInstance += Internal_OnUnlocked;

			_IListener_RegisterAchievementChangedListenerEvents(instance,
				onUnlockedInstance);
		}

		internal override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					onUnlockedInstance = null;
				}

				base.Dispose(disposing);
			}
		}

		internal override void DeleteInstance()
		{
			// The zero check makes repeated calls harmless.
			if (instance != IntPtr.Zero) {
				_IListener_DeleteAchievementChangedListener(instance);
				instance = IntPtr.Zero;
			}
		}

		internal void Internal_OnUnlocked([MarshalAs(UnmanagedType.LPStr)] String _name) {
			Event_OnUnlocked(_name);
		}
	}
}
