/*
 * Wraps a native friends interface pointer for persona names, avatar URLs, user-information
 * requests and rich-presence edits. Every method checks the pointer first; when it is zero,
 * getters return null and the other methods do nothing. GalaxyID arguments cross as their raw
 * 64-bit value from ToUint64, and returned strings are copied from native ANSI text.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy
{
	public class IFriends
	{
		#region API methods (imports)
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IFriends_GetPersonaName(IntPtr _iFriend);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IFriends__GetFriendPersonaName(IntPtr _iFriend, ulong _userID);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern IntPtr _IFriends_GetFriendAvatarUrl(IntPtr _iFriend, ulong _userID, int _avatarType);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IFriends_RequestUserInformation(IntPtr _iFriend, ulong _userID);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IFriends_SetRichPresence(IntPtr _iFriend, string _key, string _value);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IFriends_DeleteRichPresence(IntPtr _iFriend, string _key);
		[DllImport(GalaxyAPI.DLLPath)]
		private static extern void _IFriends_ClearRichPresence(IntPtr _iFriend);
		#endregion API methods (imports)

		internal IntPtr instance;

		internal IFriends()
		{
			instance = IntPtr.Zero;
		}

		internal IFriends(IntPtr _instance)
		{
			instance = _instance;
		}

		public string GetPersonaName()
		{
			if (instance != IntPtr.Zero)
			{
				return Marshal.PtrToStringAnsi(_IFriends_GetPersonaName(instance));
			}
			else
				return null;
		}

		/// <summary>
		/// An unassigned GalaxyID is still passed, as 0; nothing here checks IsValid.
		/// </summary>
		public string GetFriendPersonaName(GalaxyID userID)
		{
			if (instance != IntPtr.Zero)
			{
				return Marshal.PtrToStringAnsi(_IFriends__GetFriendPersonaName(instance, userID.ToUint64()));
			}
			else
				return null;
		}

		/// <summary>
		/// The AvatarType is passed as its int value.
		/// </summary>
		public string GetFriendAvatarUrl(GalaxyID userID, AvatarType avatarType)
		{
			if (instance != IntPtr.Zero)
			{
				return Marshal.PtrToStringAnsi(_IFriends_GetFriendAvatarUrl(instance, userID.ToUint64(), (int)avatarType));
			}
			else
				return null;
		}

		/// <summary>
		/// This call only passes the id; it returns nothing to the caller.
		/// </summary>
		public void RequestUserInformation(GalaxyID userID)
		{
			if (instance != IntPtr.Zero)
			{
				_IFriends_RequestUserInformation(instance, userID.ToUint64());
			}
		}

		/// <summary>
		/// Key and value go to native code unchanged; null or empty strings are not filtered here.
		/// </summary>
		public void SetRichPresence(string key, string value)
		{
			if (instance != IntPtr.Zero)
			{
				_IFriends_SetRichPresence(instance, key, value);
			}
		}

		public void DeleteRichPresence(string key)
		{
			if (instance != IntPtr.Zero)
			{
				_IFriends_DeleteRichPresence(instance, key);
			}
		}

		public void ClearRichPresence()
		{
			if (instance != IntPtr.Zero)
			{
				_IFriends_ClearRichPresence(instance);
			}
		}
	}
}
