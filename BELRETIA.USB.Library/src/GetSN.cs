/*
 * Reads a code from a USB drive's reserved area through a native library, and wraps strings in RSA
 * encryption and decryption tied to a named key container. The processor's address width, queried
 * over WMI, decides whether the 64-bit or the 32-bit import is called. Both RSA methods use the
 * same container name, so 开始解密 can reverse what 开始加密 produced while that container holds the same
 * key pair.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Runtime.InteropServices;

namespace BELRETIA.USB.Library
{
    public class GetSN
    {
        /// <summary>
        /// Both imports bind the same native entry point and differ only in the library file, so
        /// ApplicationIs64 alone decides which one runs.
        /// </summary>
        [DllImport("uDiskDLLX64Old.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "ResvAreaReadDLL")]
        private static extern bool ResvAreaRead(char hWnd, uint msg, uint caption, byte[] type);

        [DllImport("uDiskDLLX32Old.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "ResvAreaReadDLL")]
        private static extern bool ResvAreaRead86(char hWnd, uint msg, uint caption, byte[] type);

        public static string 根据盘符得到SN码(char 盘符)
        {
            var drive = 盘符;
            var buffer = new byte[1024];
            // The first two bytes are preset before the native call fills the buffer; when the
            // call returns false the buffer is ignored and SN stays empty.
            buffer[0] = 49;
            buffer[1] = 50;
            var SN = "";
            if (ApplicationIs64())
            {
                if (ResvAreaRead(drive, 0, 1, buffer))
                    SN = Encoding.Default.GetString(buffer, 0, buffer.Length);
            }
            else
            {
                if (ResvAreaRead86(drive, 0, 1, buffer))
                    SN = Encoding.Default.GetString(buffer, 0, buffer.Length);
            }
            // With no '=', IndexOf gives -1 and Substring(0, 0) returns an empty string; otherwise
            // the '=' is kept, so "abc=xyz" yields "abc=" and trailing buffer bytes are dropped.
            var num2 = SN.IndexOf("=");
            return SN.Substring(0, num2 + 1);
        }
        public static string 开始加密(string 加密前字符)
        {
            const string myID = "MYZYBDISKJM";
            // A named container persists its key pair, so later calls with this name reuse the
            // same key; false in Encrypt selects PKCS#1 v1.5 padding, so the input must fit in one
            // RSA block.
            var par = new CspParameters { KeyContainerName = myID };
            using (var rsaCsp = new RSACryptoServiceProvider(par))
            {
                var p1 = Encoding.Default.GetBytes(加密前字符);

                return Convert.ToBase64String(rsaCsp.Encrypt(p1, false));
            }
        }
        public static string 开始解密(string 加密后字符)
        {
            const string myID = "MYZYBDISKJM";
            var par = new CspParameters { KeyContainerName = myID };

            using (var rsaCsp = new RSACryptoServiceProvider(par))
            {
                var p0 = Convert.FromBase64String(加密后字符);
                var buffer = rsaCsp.Decrypt(p0, false);

                return Encoding.Default.GetString(buffer);
            }
        }

        private static bool ApplicationIs64()
        {
            try
            {
                var size = string.Empty;
                var connection = new ConnectionOptions();
                var scope = new ManagementScope(@"\\localhost", connection);
                var query = new ObjectQuery("select AddressWidth from Win32_Processor");
                var searcher = new ManagementObjectSearcher(scope, query);

                // Each processor row overwrites size, so the last row wins; with no rows
                // int.Parse("") throws and the catch returns false, as it does for any WMI
                // failure.
                foreach (ManagementObject obj in searcher.Get())
                {
                    size = obj["AddressWidth"].ToString();
                }

                return int.Parse(size) == 64 ? true : false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
