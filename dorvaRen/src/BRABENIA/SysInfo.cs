/*
 * Reads facts about Windows sessions through P/Invoke into wtsapi32 and kernel32.
 * GetWtsSessionData asks WTSQuerySessionInformationW once per info class through Query, which
 * copies the native buffer into a managed byte array and frees it. Each array is then decoded as
 * UTF-16 text or as an integer through BitConverter. The active console session id and a short OS
 * description come from separate calls that share no state.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRABENIA
{
    /// <summary>
    /// Windows session data through the WTS API (wtsapi32, kernel32).
    /// </summary>
    public static class SysInfo
    {
        /// <summary>
        /// The members take the values 0 to 9 in declaration order, so the integer read for
        /// WTSConnectState casts straight to the member at that position.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Only the info classes queried below; the explicit numbers are the values passed as
        /// infoClass to WTSQuerySessionInformationW.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7,
            WTSConnectState = 8,
            WTSClientProtocolType = 16
        }

        public class WtsSessionData
        {
            /// <summary>
            /// Windows' WTS_PROTOCOL_TYPE values, under the short and the Windows names.
            /// </summary>
            public enum ProtocolType
            {
                /// <summary>
                /// The values 0 and 2 each have two names here, so ToString on such a value may
                /// give either name.
                /// </summary>
                Console = 0,
                Rdp = 2,
                WTSProtocolTypeConsole = 0,
                WTSProtocolTypeCitrix = 1,
                WTSProtocolTypeRdp = 2
            }

            public int _sessionId;
            public string _userName = "";
            public string _domainName = "";
            public ProtocolType _protocolType;
            public WTS_CONNECTSTATE_CLASS _connectState;
            /// <summary>
            /// The raw bytes of the connect-state answer; it stays an empty array when that query
            /// fails.
            /// </summary>
            public byte[] _connectState1 = new byte[0];
        }

        /// <summary>
        /// The entry point picks the wide-character variant, which is why the user and domain names
        /// are decoded with Encoding.Unicode (UTF-16) below.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// What Windows does not know about the session keeps its default.
        /// </summary>
        public static WtsSessionData GetWtsSessionData(int sessionId)
        {
            // A failed query leaves its field at the default: "" for the names, and 0 for the
            // enums, which is WTSActive and Console.
            WtsSessionData data = new WtsSessionData();
            data._sessionId = sessionId;

            byte[] raw = Query(sessionId, WTS_INFO_CLASS.WTSUserName);
            if (raw != null)
                data._userName = Encoding.Unicode.GetString(raw).TrimEnd('\0');
            raw = Query(sessionId, WTS_INFO_CLASS.WTSDomainName);
            if (raw != null)
                data._domainName = Encoding.Unicode.GetString(raw).TrimEnd('\0');
            raw = Query(sessionId, WTS_INFO_CLASS.WTSConnectState);
            if (raw != null)
            {
                data._connectState1 = raw;
                // The first four bytes are read as an Int32 in machine byte order; for example
                // bytes 04 00 00 00 give 4, which is WTSDisconnected.
                data._connectState = (WTS_CONNECTSTATE_CLASS)BitConverter.ToInt32(raw, 0);
            }
            raw = Query(sessionId, WTS_INFO_CLASS.WTSClientProtocolType);
            if (raw != null)
                data._protocolType = (WtsSessionData.ProtocolType)BitConverter.ToUInt16(raw, 0);

            return data;
        }

        /// <summary>
        /// Returns a copy of the native answer, or null when the call fails. IntPtr.Zero as the
        /// server handle means the local server.
        /// </summary>
        private static byte[] Query(int sessionId, WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer;
            int bytesReturned;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytesReturned))
                return null;
            byte[] raw = new byte[bytesReturned];
            // The bytes are copied out before WTSFreeMemory releases the native buffer, so the
            // returned array stays valid after the free.
            Marshal.Copy(buffer, raw, 0, bytesReturned);
            WTSFreeMemory(buffer);
            return raw;
        }

        /// <summary>
        /// -1 when no session is attached to the physical console.
        /// </summary>
        public static int GetActiveConsoleSessionId()
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            // 0xFFFFFFFF means no console session; any other value is cast to int as it stands.
            return (sessionId == 0xFFFFFFFF) ? -1 : (int)sessionId;
        }

        public static string GetOsString()
        {
            OperatingSystem os = Environment.OSVersion;
            // Outside Windows NT (for example Unix under Mono) only the platform name is returned,
            // such as "Unix"; on Windows, version 10.0 gives "Windows 10.0".
            if (os.Platform != PlatformID.Win32NT)
                return os.Platform.ToString();
            return string.Format("Windows {0}.{1}", os.Version.Major, os.Version.Minor);
        }
    }
}
