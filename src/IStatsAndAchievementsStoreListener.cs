/*
 * Wraps a native store-result listener whose constructor creates the native object, reads its
 * listener type and registers two callbacks. Success goes straight to the subclass's abstract
 * Event_OnSuccess. Failure arrives as a uint and is cast to FailureReason by InternalOnFailure
 * before reaching Event_OnFailure. Dispose drops the managed delegates, and DeleteInstance frees
 * the native object.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy {
	public abstract class IStatsAndAchievementsStoreListener : IGalaxyListener {
		[DllImport("GalaxyNative")]
		private extern static IntPtr _IListener_CreateStatsAndAchievementsStoreListener();

		[DllImport("GalaxyNative")]
		private extern static IntPtr _IListener_DeleteStatsAndAchievementsStoreListener(IntPtr ptr);

		[DllImport("GalaxyNative")]
		private extern static void _IListener_RegisterStatsAndAchievementsStoreListenerEvents(IntPtr _iListener,
			[MarshalAs(UnmanagedType.FunctionPtr)] EventHandler_Success _onUserStatsAndAchievementsStoreSuccess,
			[MarshalAs(UnmanagedType.FunctionPtr)] InternalEventHandler_Failure _onUserStatsAndAchievementsStoreFailure);

		[DllImport("GalaxyNative")]
		private extern static uint _IListener_StatsAndAchievementsStoreListenerType();

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void EventHandler_Success();
		public delegate void EventHandler_Failure(FailureReason _reason);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void InternalEventHandler_Failure(uint _reason);

		public enum FailureReason {
			FAILURE_REASON_UNDEFINED=0
		}

		protected abstract void Event_OnSuccess();
		protected abstract void Event_OnFailure(FailureReason failureReason);

		/// <summary>
		/// These fields keep both delegates reachable for as long as native code may call through
		/// the pointers made at registration.
		/// </summary>
		private EventHandler_Success onSuccessInstance;
		private InternalEventHandler_Failure onFailureInstance;

		internal IStatsAndAchievementsStoreListener()
		{
			instance = _IListener_CreateStatsAndAchievementsStoreListener();
			listenerType = _IListener_StatsAndAchievementsStoreListenerType();

			onSuccessInstance += Event_OnSuccess;
			onFailureInstance += InternalOnFailure;
			_IListener_RegisterStatsAndAchievementsStoreListenerEvents(instance,
				onSuccessInstance,
				onFailureInstance);
		}

		internal override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					onSuccessInstance = null;
					onFailureInstance = null;
				}

				base.Dispose(disposing);
			}
		}

		internal override void DeleteInstance()
		{
			if (instance != IntPtr.Zero) {
				// The pointer returned by the native delete is not used; zeroing the handle makes
				// repeat calls do nothing.
				_IListener_DeleteStatsAndAchievementsStoreListener(instance);
				instance = IntPtr.Zero;
			}
		}

		private void InternalOnFailure(uint failureReason)
		{
			// The enum cast has no range check, and only 0 has a named member, so any other code
			// reaches the subclass as an unnamed FailureReason value.
			Event_OnFailure((FailureReason)failureReason);
		}
	}
}
