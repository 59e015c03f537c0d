/*
 * Wraps a native stats, achievements and leaderboards object behind an IntPtr handle, with one
 * extern per operation. Each public method checks the handle first and calls the native function
 * only when the handle is non-zero. Otherwise it does nothing or returns a neutral value (0, 0f,
 * null, false, the NONE enum members or a default GalaxyID), so an instance made with the
 * parameterless constructor behaves as an inert object. The methods are virtual, so a subclass can
 * replace them. Native strings are copied into managed strings as ANSI, and native integers are
 * cast to the leaderboard enums.
 */
using System;
using System.Runtime.InteropServices;

namespace Galaxy {
	public class IStats {
		[DllImport("GalaxyNative")]
		private extern static void _IStats_RequestUserStatsAndAchievments(IntPtr _iStat,
			ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static int _IStats_GetStatInt(IntPtr _iStat,
			string _name,
			ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static float _IStats_GetStatFloat(IntPtr _iStat,
			string _name,
			ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_SetStatInt(IntPtr _iStat,
			string _name,
			int _value);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_SetStatFloat(IntPtr _iStat,
			string _name,
			float _value);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_UpdateAvgRateStat(IntPtr _iStat,
			string _name,
			float _countThisSession,
			double _sessionLength);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_GetAchievement(IntPtr _iStat,
			string _name,
			out bool _unlocked,
			out uint _unlockTime,
			ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_SetAchievement(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_ClearAchievement(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_StoreStatsAndAchievements(IntPtr _iStat);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_ResetStatsAndAchievements(IntPtr _iStat);

		[DllImport("GalaxyNative")]
		private extern static IntPtr _IStats_GetAchievementDisplayName(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static IntPtr _IStats_GetAchievementDescription(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static bool _IStats_IsAchievementVisible(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_RequestLeaderboards(IntPtr _iStat);

		[DllImport("GalaxyNative")]
		private extern static IntPtr _IStats_GetLeaderboardDisplayName(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static int _IStats_GetLeaderboardSortMethod(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static int _IStats_GetLeaderboardDisplayType(IntPtr _iStat,
			string _name);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_RequestLeaderboardEntriesGlobal(IntPtr _iStat,
			string _name,
			uint _rangeStart,
			uint _rangeEnd);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_RequestLeaderboardEntriesAroundUser(IntPtr _iStat,
			string _name,
			uint _countBefore,
			uint _countAfter,
			ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_RequestLeaderboardEntriesForUsers(IntPtr _iStat,
			string _name,
			ulong[] _userArray,
			uint _userArraySize);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_GetRequestedLeaderboardEntry(IntPtr _iStat,
			uint _index,
			out uint _rank,
			out int _score,
			out ulong _userID);

		[DllImport("GalaxyNative")]
		private extern static void _IStats_SetLeaderboardScore(IntPtr _iStat, 
			string _name, 
			int _score, 
			bool _forceUpdate = false);

		/// <summary>
		/// Native handle; IntPtr.Zero means there is no native object, and every method below tests
		/// for it before calling out.
		/// </summary>
		internal IntPtr instance;

		/// <summary>
		/// Leaves the handle zero, so every call becomes a no-op with default results.
		/// </summary>
		internal IStats()
		{
			instance = IntPtr.Zero;
		}

		internal IStats(IntPtr _instance)
		{
			instance = _instance;
		}

		public virtual void RequestUserStatsAndAchievments(GalaxyID userID)
		{
			if (instance != IntPtr.Zero) {
				// The GalaxyID is passed to native code as its raw 64-bit value.
				_IStats_RequestUserStatsAndAchievments(instance,
					userID.ToUint64());
			}
		}
		public virtual int GetStatInt(string name,
			GalaxyID userID)
		{
			// Without a handle the stat reads as 0, which a caller can't tell apart from a real
			// zero.
			if (instance != IntPtr.Zero) {
				return _IStats_GetStatInt(instance ,
					name,
					userID.ToUint64());
			}
			return 0;
		}
		public virtual float GetStatFloat(string name,
			GalaxyID userID)
		{
			if (instance != IntPtr.Zero) {
				return _IStats_GetStatFloat(instance ,
					name,
					userID.ToUint64());
			}
			// Float stats likewise read as 0f without a handle.
			return 0f;
		}
		public virtual void SetStatInt(string name,
			int value)
		{
			if (instance != IntPtr.Zero) {
				_IStats_SetStatInt(instance ,
					name,
					value);
			}
		}
		public virtual void UpdateAvgRateStat(string name,
			float countThisSession,
			double sessionLength)
		{
			if (instance != IntPtr.Zero) {
				_IStats_UpdateAvgRateStat(instance ,
					name,
					countThisSession,
					sessionLength);
			}
		}
		public virtual void GetAchievement(string name,
			out bool unlocked,
			out uint unlockTime,
			GalaxyID userID)
		{
			if (instance != IntPtr.Zero) {
				_IStats_GetAchievement(instance ,
					name,
					out unlocked,
					out unlockTime,
					userID.ToUint64());
			} else {
				// Out parameters must be assigned on every path, so without a handle the
				// achievement reads as locked with unlock time 0.
				unlocked = false;
				unlockTime = 0;
			}
		}
		public virtual void SetAchievement(string name)
		{
			if (instance != IntPtr.Zero) {
				_IStats_SetAchievement(instance ,
					name);
			}
		}
		public virtual void ClearAchievement(string name)
		{
			if (instance != IntPtr.Zero) {
				_IStats_ClearAchievement(instance ,
					name);
			}
		}
		public virtual void StoreStatsAndAchievements()
		{
			if (instance != IntPtr.Zero) {
				_IStats_StoreStatsAndAchievements(instance);
			}
		}
		public virtual void ResetStatsAndAchievements()
		{
			if (instance != IntPtr.Zero) {
				_IStats_ResetStatsAndAchievements(instance);
			}
		}
		public virtual string GetAchievementDisplayName(string name)
		{
			if (instance != IntPtr.Zero) {
				// PtrToStringAnsi copies the native text into a managed string and yields null for
				// a null pointer, so a missing handle and missing native text both give null.
				return Marshal.PtrToStringAnsi(
					_IStats_GetAchievementDisplayName(instance ,
						name ));
			}
			return null;
		}
		public virtual string GetAchievementDescription(string name)
		{
			if (instance != IntPtr.Zero) {
				return Marshal.PtrToStringAnsi(
					_IStats_GetAchievementDescription(instance ,
						name ));
			}
			return null;
		}
		public virtual bool IsAchievementVisible(string name)
		{
			// The && short-circuits, so the native function is not called when the handle is zero,
			// and the result is false.
			return instance != IntPtr.Zero &&
				_IStats_IsAchievementVisible(instance ,
						name);
		}
		public virtual void RequestLeaderboards()
		{
			if (instance != IntPtr.Zero) {
				_IStats_RequestLeaderboards(instance);
			}
		}
		public virtual string GetLeaderboardDisplayName(string name)
		{
			if (instance != IntPtr.Zero) {
				return Marshal.PtrToStringAnsi(
					_IStats_GetLeaderboardDisplayName(instance ,
						name ));
			}
			return null;
		}
		public virtual LeaderboardSortMethod GetLeaderboardSortMethod(string name)
		{
			if (instance != IntPtr.Zero) {
				// The native int is cast straight to the enum with no range check, so a value the
				// enum lacks still comes back as that number.
				return (LeaderboardSortMethod)_IStats_GetLeaderboardSortMethod(instance ,
						name);
			}
			return LeaderboardSortMethod.LEADERBOARD_SORT_METHOD_NONE;
		}
		public virtual LeaderboardDisplayType GetLeaderboardDisplayType(string name)
		{
			if (instance != IntPtr.Zero) {
				// Same unchecked cast as for the sort method.
				return (LeaderboardDisplayType)_IStats_GetLeaderboardDisplayType(instance ,
						name);
			}
			return LeaderboardDisplayType.LEADERBOARD_DISPLAY_TYPE_NONE;
		}
		public virtual void RequestLeaderboardEntriesGlobal(string name,
			uint rangeStart,
			uint rangeEnd)
		{
			if (instance != IntPtr.Zero) {
				// The range bounds are handed over unchanged; no order or size check happens on
				// this side.
				_IStats_RequestLeaderboardEntriesGlobal(instance ,
					name,
					rangeStart,
					rangeEnd);
			}
		}
		public virtual void RequestLeaderboardEntriesAroundUser(string name,
			uint countBefore,
			uint countAfter,
			GalaxyID userID)
		{
			if (instance != IntPtr.Zero) {
				_IStats_RequestLeaderboardEntriesAroundUser(instance ,
					name,
					countBefore,
					countAfter,
					userID.ToUint64());
			}
		}
		public virtual void RequestLeaderboardEntriesForUsers(string name, 
			GalaxyID[] userArray)
		{
			if (instance != IntPtr.Zero) {
				// GalaxyID values are converted one by one to raw ulongs for marshalling; for
				// three IDs this builds a ulong[3] and passes length 3. An empty array sends
				// length 0, and a null array throws here, but only when a handle exists.
				ulong[] _userArray = new ulong[userArray.Length];
				for (int _i = 0; _i < _userArray.Length; ++_i) {
					_userArray[_i] = userArray[_i].ToUint64();
				}

				_IStats_RequestLeaderboardEntriesForUsers(instance ,
					name,
					_userArray,
					(uint)_userArray.Length);
			}
		}
		public virtual void GetRequestedLeaderboardEntry(uint index,
			out uint rank,
			out int score,
			out GalaxyID userID)
		{
			if (instance != IntPtr.Zero) {
				ulong _userID;
				// Reads the entry at the given index through three out parameters, then wraps the
				// raw user id in a new GalaxyID.
				_IStats_GetRequestedLeaderboardEntry(instance ,
					index,
					out rank,
					out score,
					out _userID);
				userID = new GalaxyID(_userID);
			} else {
				// Without a handle every out value gets a default: rank 0, score 0 and a
				// parameterless GalaxyID.
				rank = 0;
				score = 0;
				userID = new GalaxyID();
			}
		}
		public virtual void SetLeaderboardScore(string name, 
			int score, 
			bool forceUpdate = false)
		{
			if (instance != IntPtr.Zero) {
				// forceUpdate is passed explicitly, so the extern's own default never applies;
				// callers that omit it send false.
				_IStats_SetLeaderboardScore(instance,
					name,
					score,
					forceUpdate);
			}
		}
	}
}
