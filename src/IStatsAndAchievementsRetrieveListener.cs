/*
 * Base for listeners told whether a user's stats and achievements were retrieved. The constructor
 * creates a native listener, reads its type, and registers two StdCall callbacks that take a raw
 * ulong id and, on failure, a uint reason. The private Internal methods wrap these values as
 * GalaxyID and FailureReason and call the subclass's Event_OnSuccess or Event_OnFailure. The
 * create-then-register order and the delegate fields match the other listener classes.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy
{
	public abstract class IStatsAndAchievementsRetrieveListener : IGalaxyListener
	{
		/// <summary>
		/// Only 0 is named. Any other reason number still casts, so 7 becomes (FailureReason)7, and
		/// handlers cannot assume they will only ever see UNDEFINED.
		/// </summary>
		public enum FailureReason
		{
			FAILURE_REASON_UNDEFINED = 0,
		}

		public delegate void EventHandler_Success(GalaxyID _userID);
		public delegate void EventHandler_Failure(GalaxyID _userID, FailureReason _failureReason);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void InternalEventHandler_Success(ulong _userID);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate void InternalEventHandler_Failure(ulong _userID, uint _failureReason);

		/// <summary>
		/// Both delegates are held here so they stay alive while native code may invoke them;
		/// Dispose clears them only on the managed disposing path.
		/// </summary>
		private InternalEventHandler_Success onSuccessInstance;
		private InternalEventHandler_Failure onFailureInstance;

		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListener_CreateStatsAndAchievementsRetrieveListener();
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListener_DeleteStatsAndAchievementsRetrieveListener(IntPtr ptr);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IListener_RegisterStatsAndAchievementsRetrieveListenerEvents(IntPtr _iListener,
			[MarshalAs(UnmanagedType.FunctionPtr)]InternalEventHandler_Success _onUserStatsAndAchievementsRetrieveSuccess,
			[MarshalAs(UnmanagedType.FunctionPtr)]InternalEventHandler_Failure _onUserStatsAndAchievementsRetrieveFailure);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern uint _IListener_StatsAndAchievementsRetrieveListenerType();
		#endregion API methods (imports)

		protected abstract void Event_OnSuccess(GalaxyID userID);
        protected abstract void Event_OnFailure(GalaxyID userID, FailureReason failureReason);

		internal IStatsAndAchievementsRetrieveListener()
		{
			instance = _IListener_CreateStatsAndAchievementsRetrieveListener();
			listenerType = _IListener_StatsAndAchievementsRetrieveListenerType();

			onSuccessInstance = InternalOnSuccess;
            onFailureInstance = InternalOnFailure;
			_IListener_RegisterStatsAndAchievementsRetrieveListenerEvents(instance,onSuccessInstance,onFailureInstance);
		}

		internal override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					onSuccessInstance = null;
					onFailureInstance = null;
				}

				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// The pointer the native delete returns is discarded, and the field is zeroed so a second
		/// call does nothing.
		/// </summary>
		internal override void DeleteInstance()
        {
            if (instance != IntPtr.Zero)
            {
                _IListener_DeleteStatsAndAchievementsRetrieveListener(instance);
				instance = IntPtr.Zero;
            }
        }

		/// <summary>
		/// An id of 0 becomes a GalaxyID whose IsValid returns false.
		/// </summary>
		private void InternalOnSuccess(ulong galaxyID)
		{
			Event_OnSuccess (new GalaxyID (galaxyID));
		}

		private void InternalOnFailure(ulong galaxyID, uint failureReason)
		{
			Event_OnFailure (new GalaxyID (galaxyID), (FailureReason)failureReason);
		}
	}
}
