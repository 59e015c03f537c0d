/*
 * Registers and unregisters listeners with native code by passing the listener's type number and
 * native pointer. Both methods report only whether this registrar had a native pointer: true means
 * the call was made, and the native return value is not examined.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy
{
	public class IListenerRegistrar
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListenerRegistrar_Register(IntPtr _iListenerRegistrar, uint _listenerType, IntPtr _iGalaxyListener);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IListenerRegistrar_Unregister(IntPtr _iListenerRegistrar, uint _listenerType, IntPtr _iGalaxyListener);
		#endregion API methods (imports)

		internal IntPtr instance;

		internal IListenerRegistrar()
		{
			instance = IntPtr.Zero;
		}

		/// <summary>
		/// When the registrar pointer is set, a null galaxyListener throws NullReferenceException;
		/// when it is zero, the method returns false without touching the argument.
		/// </summary>
		public virtual bool Register(IGalaxyListener galaxyListener)
        {
            if (instance != IntPtr.Zero)
            {
               _IListenerRegistrar_Register(instance, galaxyListener.GetListenerType(), galaxyListener.instance);
                return true;
            }
            else
                return false;
        }

        public virtual bool Unregister(IGalaxyListener galaxyListener)
        {
            if (instance != IntPtr.Zero)
            {
                // Unregister takes the type and pointer from the listener itself, so they match
                // what Register passed for the same object.
                _IListenerRegistrar_Unregister(instance, galaxyListener.GetListenerType(), galaxyListener.instance);
                return true;
            }
            else
                return false;
        }
	}
}
