/*
 * Provides one native Galaxy object through a single static IGalaxy wrapper that every method
 * updates and returns. Unlike the GalaxyAPI accessors, GetInstance and CreateInstance return the
 * wrapper even when the native pointer is zero. IGalaxy methods then do nothing or return null.
 */
using System.Runtime.InteropServices;
using System;

namespace Galaxy
{
	public class GalaxyFactory
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		static extern IntPtr _GalaxyFactory_GetInstance();
		[DllImport(GalaxyAPI.DLLPath)]
		static extern IntPtr _GalaxyFactory_GetErrorManager();
		[DllImport(GalaxyAPI.DLLPath)]
		static extern void _GalaxyFactory_ResetInstance();
		[DllImport(GalaxyAPI.DLLPath)]
		static extern IntPtr _GalaxyFactory_CreateInstance();
		[DllImport(GalaxyAPI.DLLPath)]
		static extern int _Add(int _a, int _b);
		#endregion API methods (imports)

		private static IGalaxy galaxy = new IGalaxy();
		private static IErrorManager errorManager = new IErrorManager();

		public static IGalaxy GetInstance()
		{
			galaxy.instance = _GalaxyFactory_GetInstance();
			return galaxy;
		}

		public static IErrorManager GetErrorManager()
		{
			errorManager.instance = _GalaxyFactory_GetErrorManager();
			return errorManager;
		}

		/// <summary>
		/// The wrapper's pointer is zeroed before the native reset, so calls through an IGalaxy
		/// handed out earlier stop reaching native code from then on.
		/// </summary>
		public static void ResetInstance()
		{
			galaxy.instance = IntPtr.Zero;
			_GalaxyFactory_ResetInstance();
		}

		public static IGalaxy CreateInstance()
		{
			galaxy.instance = _GalaxyFactory_CreateInstance();
			return galaxy;
		}
	}
}
