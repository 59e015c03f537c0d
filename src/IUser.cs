/*
 * Wraps a native user object behind an IntPtr handle. It covers sign-in (by default, by login and
 * password, or by a Steam app ticket), session state queries, and a key-value user data store that
 * can be requested, read by key or by index, written and deleted. Each public method calls native
 * code only when the handle is non-zero and otherwise does nothing or returns false, 0, null or a
 * default GalaxyID. Native strings come back as ANSI copies, and indexed reads fill
 * caller-supplied StringBuilder buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galaxy {
    public class IUser {
        [DllImport("GalaxyNative")]
        private extern static bool _IUser_SignedIn(IntPtr _iUser);

        [DllImport("GalaxyNative")]
        private extern static ulong _IUser_GetGalaxyID(IntPtr _iUser);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_SignIn(IntPtr _iUser);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_SignIn_Login(IntPtr _iUser, 
            string _login, 
            string _password);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_SignIn_SteamApp(IntPtr _iUser,
            string _steamAppTicket,
            uint _steamAppTicketLength,
            string _personaName);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_RequestUserData(IntPtr _iUser);

        [DllImport("GalaxyNative")]
        private extern static IntPtr _IUser_GetUserData(IntPtr _iUser,
            string _key);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_SetUserData(IntPtr _iUser,
            string _key,
            string _value);

        [DllImport("GalaxyNative")]
        private extern static uint _IUser_GetUserDataCount(IntPtr _iUser);

        [DllImport("GalaxyNative")]
        private extern static bool _IUser_GetUserDataByIndex(IntPtr _iUser,
            uint _index,
            StringBuilder _key, uint _keyLength,
            StringBuilder _value, uint _valueLength);

        [DllImport("GalaxyNative")]
        private extern static void _IUser_DeleteUserData(IntPtr _iUser,
            string _key);

        [DllImport("GalaxyNative")]
        private extern static bool _IUser_IsLoggedOn(IntPtr _iUser);

        /// <summary>
        /// IntPtr.Zero marks a wrapper with no native object; the parameterless constructor leaves
        /// it that way.
        /// </summary>
        internal IntPtr instance;

        internal IUser() {
            instance = IntPtr.Zero;
        }

        internal IUser(IntPtr _instance) {
            instance = _instance;
        }

        public virtual bool SignedIn() {
            // The short-circuit && keeps the native call from running on a zero handle and yields
            // false.
            return instance != IntPtr.Zero && _IUser_SignedIn(instance);
        }

        public virtual GalaxyID GetGalaxyID() {
            if(instance != IntPtr.Zero) {
                // The raw 64-bit id from native code is wrapped in a GalaxyID; without a handle
                // the parameterless GalaxyID is returned.
                return new GalaxyID(_IUser_GetGalaxyID(instance));
            }
            return new GalaxyID();
        }

        public virtual void SignIn(string login,
            string password) {
            if(instance != IntPtr.Zero) {
                _IUser_SignIn_Login(instance,
                    login, 
                    password);
            }
        }
        /// <summary>
        /// The ticket travels as a string with its length given separately, so the length is not
        /// derived from the string here.
        /// </summary>
        public virtual void SignIn(string steamAppTicket, 
            uint steamAppTicketLength, 
            string personaName) {
            if(instance != IntPtr.Zero) {
                _IUser_SignIn_SteamApp(instance,
                    steamAppTicket, 
                    steamAppTicketLength,
                    personaName);
            }
        }
        /// <summary>
        /// This overload passes no credentials, only the handle.
        /// </summary>
        public virtual void SignIn() {
            if(instance != IntPtr.Zero) {
                _IUser_SignIn(instance);
            }
        }
        public virtual void RequestUserData() {
            if(instance != IntPtr.Zero) {
                _IUser_RequestUserData(instance);
            }
        }
        /// <summary>
        /// The native string is copied as ANSI; null without a native instance.
        /// </summary>
        public virtual string GetUserData(string _key) {
            if(instance != IntPtr.Zero) {
                return Marshal.PtrToStringAnsi(_IUser_GetUserData(instance, _key));
            }
            return null;
        }
        public virtual void SetUserData(string _key, 
            string _value) {
            if(instance != IntPtr.Zero) {
                _IUser_SetUserData(instance,
                    _key,
                    _value);
            }
        }
        public virtual uint GetUserDataCount() {
            if(instance != IntPtr.Zero) {
                // With no handle the count is 0, so a loop over indexes from 0 up to the count
                // runs no times.
                return _IUser_GetUserDataCount(instance);
            }
            return 0;
        }
        /// <summary>
        /// The native side writes key and value into the caller's buffers, of capacities keyLength
        /// and valueLength.
        /// </summary>
        public virtual bool GetUserDataByIndex(uint index, 
            StringBuilder key, uint keyLength, 
            StringBuilder value, uint valueLength) {
            // Without a handle this returns false and leaves the builders untouched; otherwise the
            // native bool is the result.
            return instance != IntPtr.Zero &&
                _IUser_GetUserDataByIndex(instance,
                index,
                key, 
                keyLength,
                value,
                valueLength);

        }
        public virtual void DeleteUserData(string key) {
            if(instance != IntPtr.Zero) {
                _IUser_DeleteUserData(instance, 
                    key);
            }
        }
        public virtual bool IsLoggedOn() {
            // This is separate from SignedIn: each maps to its own native query, and both give
            // false when there is no handle.
            return instance != IntPtr.Zero &&
                _IUser_IsLoggedOn(instance);
        }
    }
}
