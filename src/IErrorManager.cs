/*
 * Fetches the last native error and wraps it. Unlike GalaxyAPI.GetError, each call allocates a new
 * IError, so an IError returned earlier keeps its own pointer.
 */
using System.Runtime.InteropServices;
using System;

namespace Galaxy
{
	public class IErrorManager
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IErrorManager_GetLastError(IntPtr _pIErrorManager);
		#endregion API methods (imports)

		internal IntPtr instance;

		internal IErrorManager()
		{
			instance = IntPtr.Zero;
		}

		public virtual IError GetLastError()
		{
			if (instance != IntPtr.Zero)
			{
				IntPtr ptr = _IErrorManager_GetLastError(instance);
				// A zero pointer gives null rather than an IError that holds zero.
				if (ptr == IntPtr.Zero)
					return null;
				return new IError(ptr);
			}
			else
				return null;
		}
	}
}
