/*
 * Base for authentication listeners. The constructor creates a native listener object, reads its
 * listener type, and hands native code three function pointers that call the subclass's
 * Event_OnAuth methods. The inherited instance and listenerType fields set here are what
 * IListenerRegistrar passes when the listener is registered. Dispose drops the delegates on the
 * managed path, and DeleteInstance frees the native listener once and zeroes the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy
{
	public abstract class IAuthListener : IGalaxyListener
	{
		/// <summary>
		/// Values match the raw uint that the native failure callback passes; an unlisted number
		/// still converts, as an unnamed enum value.
		/// </summary>
		public enum FailureReason : uint
		{
			FAILURE_REASON_UNDEFINED = 0,
			FAILURE_REASON_GALAXY_SERVICE_NOT_AVAILABLE = 1,
			FAILURE_REASON_GALAXY_SERVICE_NOT_SIGNED_IN = 2,
			FAILURE_REASON_CONNECTION_FAILURE = 3,
			FAILURE_REASON_NO_LICENSE = 4,
			FAILURE_REASON_INVALID_CREDENTIALS = 5,
		}

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void EventHandler_Success();
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void EventHandler_Failure(FailureReason _reason);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void EventHandler_Lost();

		/// <summary>
		/// These fields keep the delegates reachable. A delegate marshalled as a function pointer
		/// can be garbage-collected while native code still holds the pointer, and a later callback
		/// would then fail.
		/// </summary>
		private EventHandler_Success authSuccessInstance;
        private EventHandler_Failure authFailureInstance;
        private EventHandler_Lost authLostInstance;

		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListener_CreateAuthListener();
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IListener_DeleteAuthListener(IntPtr _iListener);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IListener_RegisterAuthListenerEvents(IntPtr _iListener,
			[MarshalAs(UnmanagedType.FunctionPtr)]EventHandler_Success _onAuthSuccess,
			[MarshalAs(UnmanagedType.FunctionPtr)]EventHandler_Failure _onAuthFailure,
			[MarshalAs(UnmanagedType.FunctionPtr)]EventHandler_Lost _onAuthLost);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern uint _IListener_AuthListenerType();
		#endregion API methods (imports)

		protected abstract void Event_OnAuthSuccess();
        protected abstract void Event_OnAuthFailure(FailureReason reason);
        protected abstract void Event_OnAuthLost();

		internal IAuthListener()
		{
			instance = _IListener_CreateAuthListener();
            listenerType = _IListener_AuthListenerType();

			authSuccessInstance = Event_OnAuthSuccess;
			authFailureInstance = Event_OnAuthFailure;
			authLostInstance = Event_OnAuthLost;
			// Registration uses the pointer created above, so the create call must come first.
			_IListener_RegisterAuthListenerEvents(instance, authSuccessInstance, authFailureInstance, authLostInstance);
		}

		internal override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
                if (disposing)
				{
					authSuccessInstance = null;
					authFailureInstance = null;
					authLostInstance = null;
				}

				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// The guard and the zeroing make repeated calls free the native listener at most once.
		/// </summary>
		internal override void DeleteInstance()
        {
            if (instance != IntPtr.Zero)
            {
                _IListener_DeleteAuthListener(instance);
				instance = IntPtr.Zero;
            }
        }
	}
}
