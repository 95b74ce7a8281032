/*
 * Log severity levels, each a single bit, so a set of levels fits in one mask.
 */
namespace ILanlalixExternalPluginNs
{
    public class LogHelper
    {
        public enum LogLevel
        {
	        DebugE1 = 1 << 6,
            Debug = 1 << 5,
	        Info = 1 << 4,
            Success = 1 << 3,
            Warning = 1 << 2,
            Error = 1 << 1,
            Fatal = 1 << 0,
            /// <summary>
            /// All's 0xFFFF sets bits 0 to 15, covering every level above.
            /// </summary>
            All = 0xFFFF
        };
    }
}
