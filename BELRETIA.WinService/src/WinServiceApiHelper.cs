/*
 * Windows API wrappers used by the service: starting a program on the interactive user's desktop
 * from the service session, setting the local clock, listing removable drives and finding an IPv4
 * address. The P/Invoke structs mirror the native layouts field by field, so their field order and
 * types must not change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BELRETIA.WinService
{
    /// <summary>
    /// SYSTEMTIME
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        /// <summary>
        /// The field order matches the native SYSTEMTIME that SetLocalTime reads; reordering the
        /// fields would shift every value.
        /// </summary>
        public ushort vYear;
        public ushort vMonth;
        public ushort vDayOfWeek;
        public ushort vDay;
        public ushort vHour;
        public ushort vMinute;
        public ushort vSecond;
        public ushort vMilliseconds;
    }

    /// <summary>
    /// 服务使用的Windows API
    /// </summary>
    public static class WinServiceApiHelper
    {
        /// <summary>
        /// CharSet.Unicode marshals the string fields as wide strings, matching the Unicode
        /// CreateProcessAsUser that the same CharSet selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetLocalTime(ref SystemTime time);

        /// <summary>
        /// 在当前登录用户的桌面启动程序
        /// </summary>
        public static bool CreateProcess(string commandLine, string exePath)
        {
            IntPtr token;
            // The token of the user at the physical console makes the process run in that user's
            // session; when the query fails, for example with nobody logged on there, false is
            // returned.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
            {
                return false;
            }
            try
            {
                // winsta0\default is the interactive window station and desktop, so the program's
                // windows are visible to the user.
                var si = new STARTUPINFO { lpDesktop = "winsta0\\default" };
                // cb must hold the marshalled size of the struct, so it is set after construction.
                si.cb = Marshal.SizeOf(si);
                PROCESS_INFORMATION pi;
                // commandLine is passed unchanged; because applicationName is given, its first
                // token becomes the child's argv[0], so arguments should follow a program name.
                // The working directory is the folder of the exe.
                if (!CreateProcessAsUser(token, exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(exePath), ref si, out pi))
                {
                    return false;
                }
                // The handles of the new process and thread are not needed, so they are closed at
                // once; the process keeps running.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                // The token is closed on every path, including when process creation fails.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// 可移动磁盘的盘符列表(如"E:\")
        /// </summary>
        public static List<string> GetRemovableDiskList()
        {
            // Selects drives by type only; a listed drive may not be ready.
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable).Select(d => d.Name).ToList();
        }

        /// <summary>
        /// 设置本机时间
        /// </summary>
        public static bool SetSystemTime(SystemTime time)
        {
            // The values are taken as local time; the call returns false on failure, for example
            // when the process lacks the right to change the clock.
            return SetLocalTime(ref time);
        }

        public static string GetIPv4Address()
        {
            // Takes the first IPv4 entry in the order DNS returns them, or the empty string when
            // there is none.
            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? "" : ip.ToString();
        }
    }
}
