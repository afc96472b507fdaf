/*
 * Opens the current process token with adjust and query rights, looks up the privilege's LUID by
 * name on the local system, and applies one entry carrying the wanted attribute. Once the token is
 * open, the finally block closes it on every path, including the early return for an unknown name.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxmeZo.Utility.SANConfig.SecurityLib
{
    /// <summary>
    /// Enables or disables a privilege of this process's token.
    /// </summary>
    public class TokenAdjuster
    {
        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x8;
        private const int SE_PRIVILEGE_ENABLED = 0x2;

        /// <summary>
        /// Pack 4 places the 8-byte LUID right after the count, at offset 4, then the attributes,
        /// matching the native layout with a single entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, int length, IntPtr previousState, IntPtr returnLength);

        [DllImport("Kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True when the privilege was set as asked.
        /// </summary>
        public static bool SetPrivilege(string privilege, bool enable)
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                return false;
            }

            try
            {
                TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                privileges.PrivilegeCount = 1;
                // Attributes 0 removes the enabled flag, which disables the privilege.
                privileges.Attributes = enable ? SE_PRIVILEGE_ENABLED : 0;
                // A null system name means the local machine; an unknown privilege name gives
                // false.
                if (!LookupPrivilegeValue(null, privilege, out privileges.Luid))
                {
                    return false;
                }

                // It succeeds without assigning the privilege, and then says so in the last error.
                return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) &&
                       Marshal.GetLastWin32Error() == 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
