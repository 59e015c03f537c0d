/*
 * Wraps one native Galaxy object as handed out by GalaxyFactory. The lifecycle calls Init,
 * InitLocal, Shutdown and ProcessData forward the stored pointer and do nothing when it is zero.
 * The user, friends and stats getters build a fresh wrapper on every call and return null if
 * either this object's pointer or the native result is zero. Their wrappers are therefore not
 * shared with the cached ones in GalaxyAPI.
 */
using System.Runtime.InteropServices;
using System;

namespace Galaxy
{
	public class IGalaxy
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IGalaxy_Init(IntPtr _pIGalaxy, string _clientID, string _clientSecret, bool _throwExceptions = true);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IGalaxy_InitLocal(IntPtr _pIGalaxy, string _clientID, string _clientSecret, string galaxyPeerPath = ".", bool _throwExceptions = true);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IGalaxy_Shutdown(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetUser(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetFriends(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetMatchmaking(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetNetworking(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetServerNetworking(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetStats(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetListenerRegistrar(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetLogger(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_ProcessData(IntPtr _pIGalaxy);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IGalaxy_GetError(IntPtr _pIGalaxy);
		#endregion API methods (imports)
		/// <summary>
		/// GalaxyFactory sets and clears this pointer; while it is zero, every method here does
		/// nothing or returns null.
		/// </summary>
		internal IntPtr instance;

		internal IGalaxy()
		{
			instance = IntPtr.Zero;
		}

		/// <summary>
		/// With no native object nothing happens and no error is raised, so a failed factory call
		/// shows up only as later null results.
		/// </summary>
		public virtual void Init(string clientID, string clientSecret, bool throwExceptions = true)
		{
			if (instance != IntPtr.Zero)
			{
				_IGalaxy_Init(instance, clientID, clientSecret, throwExceptions);
			}
		}

		public virtual void InitLocal(string clientID, string clientSecret, string galaxyPeerPath = ".",
			bool throwExceptions = true)
		{
			if (instance != IntPtr.Zero)
			{
				_IGalaxy_InitLocal(instance, clientID, clientSecret, galaxyPeerPath, throwExceptions);
			}
		}

		public virtual void Shutdown()
		{
			if (instance != IntPtr.Zero)
			{
				_IGalaxy_Shutdown(instance);
			}
		}

		/// <summary>
		/// The wrapper is allocated before the native call and discarded if the pointer is zero, so
		/// a null result costs one unused object.
		/// </summary>
		public virtual IUser GetUser()
		{
			if (instance != IntPtr.Zero)
			{
				IUser ret = new IUser();
				IntPtr ptr = _IGalaxy_GetUser(instance);
				if (ptr == IntPtr.Zero)
					return null;
				else
					ret.instance = ptr;
				return ret;
			}
			else
				return null;
		}

		public virtual IFriends GetFriends()
		{
			if (instance != IntPtr.Zero)
			{
				IFriends ret = new IFriends();
				IntPtr ptr = _IGalaxy_GetFriends(instance);
				if (ptr == IntPtr.Zero)
					return null;
				else
					ret.instance = ptr;
				return ret;
			}
			else
				return null;
		}

		public virtual IStats GetStats()
		{
			if (instance != IntPtr.Zero)
			{
				IStats ret = new IStats();
				IntPtr ptr = _IGalaxy_GetStats(instance);
				if (ptr == IntPtr.Zero)
					return null;
				else
					ret.instance = ptr;
				return ret;
			}
			else
				return null;
		}

		/// <summary>
		/// The pointer that the native call returns is ignored.
		/// </summary>
		public virtual void ProcessData()
		{
			if (instance != IntPtr.Zero)
			{
				_IGalaxy_ProcessData(instance);
			}
		}
	}
}
