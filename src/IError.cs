/*
 * Reads the name, message and type of a native error object through its pointer. Each getter
 * checks the pointer first; when it is zero, the string getters return null and the type getter
 * returns RUNTIME_ERROR.
 */
using System.Runtime.InteropServices;
using System;

namespace Galaxy
{
	public class IError
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IError_GetName(IntPtr _pIError);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IError_GetMsg(IntPtr _pIError);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern int _IError_GetType(IntPtr _pIError);
		#endregion API methods (imports)

		internal IntPtr instance;

		internal IError()
		{
			instance = IntPtr.Zero;
		}

		internal IError(IntPtr _instance)
		{
			instance = _instance;
		}

		public virtual string GetName()
		{
			if (instance != IntPtr.Zero)
			{
				// The native string is copied into a managed string as ANSI; the native buffer is
				// not freed here.
				return Marshal.PtrToStringAnsi(_IError_GetName(instance));
			}
			else
				return null;
		}

		public virtual string GetMsg()
		{
			if (instance != IntPtr.Zero)
			{
				return Marshal.PtrToStringAnsi(_IError_GetMsg(instance));
			}
			else
				return null;
		}

		public virtual ErrorType GetErrorType()
		{
			if (instance != IntPtr.Zero)
			{
				// The native int is cast directly, so a number outside ErrorType still converts.
				return (ErrorType)_IError_GetType(instance);
			}
			else
				return ErrorType.RUNTIME_ERROR;
		}
	}
}
