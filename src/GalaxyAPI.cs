/*
 * Exposes the native Galaxy library as static calls: Init or InitLocal starts it, ProcessData is
 * called repeatedly to pump it, and Shutdown ends it. Each accessor asks the native side for an
 * interface pointer and stores it in one cached wrapper object per interface, so all callers share
 * that wrapper and each call refreshes its pointer. A zero pointer from native code yields null
 * instead of the wrapper.
 */
using System.Runtime.InteropServices;
using System;

namespace Galaxy
{
	public static class GalaxyAPI
	{
		/// <summary>
		/// Library name shared by every DllImport in the namespace; the runtime resolves the
		/// platform file name from it.
		/// </summary>
		internal const string DLLPath = "GalaxyNative";

		/// <summary>
		/// One wrapper per interface, created once at type initialization and reused; the instance
		/// pointer inside is replaced on every accessor call.
		/// </summary>
		private static IUser iUser = new IUser();
		private static IStats iStats = new IStats();
		private static IFriends iFriends = new IFriends();
		private static IError iError = new IError();
		private static IListenerRegistrar iListenerRegistrar = new IListenerRegistrar();

		#region API methods (imports)
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern void _GalaxyAPI_Init(string _clientID, string _clientSecret, bool _throwExceptions = true);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern void _GalaxyAPI_InitLocal(string _clientID, string _clientSecret, string _galaxyPeerPath = ".", bool _throwExceptions = true);

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern void _GalaxyAPI_Shutdown();

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern void _GalaxyAPI_ProcessData();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_User();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_Friends();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_Matchmaking();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_Networking();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_ServerNetworking();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_Stats();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_ListenerRegistrar();
		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_Logger();

		[DllImport(DLLPath, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr _GalaxyAPI_GetError();
		#endregion API methods (imports)

		private static void RegisterGlobalListeners()
		{

		}
		private static void UnregisterGlobalListeners()
		{

		}

		/// <summary>
		/// Arguments pass straight to native code, and the defaults here mirror the defaults on the
		/// import.
		/// </summary>
		public static void Init(string clientID, string clientSecret, bool throwExceptions = true)
		{
			_GalaxyAPI_Init(clientID, clientSecret, throwExceptions);
		}

		/// <summary>
		/// Same as Init but also passes a peer path, which defaults to the current directory ".".
		/// </summary>
		public static void InitLocal(string clientID, string clientSecret, string galaxyPeerPath = ".", bool throwExceptions = true)
		{
			_GalaxyAPI_InitLocal(clientID, clientSecret, galaxyPeerPath, throwExceptions);
		}

		public static void Shutdown()
		{
			_GalaxyAPI_Shutdown();
		}

		public static void ProcessData()
		{
			_GalaxyAPI_ProcessData();
		}

		/// <summary>
		/// The new pointer is written into the shared wrapper before the zero check. On a zero
		/// result this call returns null, and any IUser reference kept from an earlier call now
		/// carries a zero pointer too.
		/// </summary>
		public static IUser User()
		{
			iUser.instance = _GalaxyAPI_User();
			if (iUser.instance != IntPtr.Zero)
				return iUser;
			else
				return null;
		}

		public static IFriends Friends()
		{
			iFriends.instance = _GalaxyAPI_Friends();
			if (iFriends.instance != IntPtr.Zero)
				return iFriends;
			else
				return null;
		}

		public static IStats Stats()
		{
			iStats.instance = _GalaxyAPI_Stats();
			if (iStats.instance != IntPtr.Zero)
				return iStats;
			else
				return null;
		}

		/// <summary>
		/// A zero pointer gives null; otherwise the shared IError is returned, so a reference kept
		/// across calls reflects whatever the latest GetError call stored.
		/// </summary>
		public static IError GetError()
		{
			iError.instance = _GalaxyAPI_GetError();
			if (iError.instance != IntPtr.Zero)
				return iError;
			else
				return null;
		}

		public static IListenerRegistrar ListenerRegistrar()
		{
			iListenerRegistrar.instance = _GalaxyAPI_ListenerRegistrar();
			if (iListenerRegistrar.instance != IntPtr.Zero)
				return iListenerRegistrar;
			else
				return null;
		}
	}
}
