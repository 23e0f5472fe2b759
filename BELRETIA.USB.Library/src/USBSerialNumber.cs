/*
 * Finds removable drives, reads their USB identifiers through WMI, checks them for a fixed marker
 * text, extracts a 13-character serial, compares GetSN's reserved-area code against fixed values,
 * and reports free space. A drive letter is linked to its physical disk in two steps:
 * Win32_LogicalDiskToPartition yields the disk number, and Win32_DiskDrive is then searched for
 * the row whose Name carries that number, and its PNPDeviceID is read. The instance methods pass
 * results through the _driveLetter and _serialNumber fields, so concurrent lookups on one instance
 * overwrite each other; the static helpers each create their own instance. GetUPF picks the drive
 * that several other statics then work on.
 */
using System;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace BELRETIA.USB.Library
{
    public class USBSerialNumber
    {
        /// <summary>
        /// Holds the last USB match and is not reset between lookups, so a lookup that matches
        /// nothing returns whatever an earlier lookup on this instance stored, or null on a new
        /// instance.
        /// </summary>
        private string _serialNumber;
        private string _driveLetter;

        /// <summary>
        /// 得到序列号
        /// </summary>
        /// <param name="div"></param>
        /// <returns></returns>
        public string getSerialNumberFromDriveLetter(string div)
        {
            string driveLetter = div;
            // Normalizes input such as "e" to "E:", the form in which Win32_LogicalDiskToPartition
            // reports the logical disk in its Dependent reference.
            _driveLetter = driveLetter.ToUpper();
            if (!_driveLetter.Contains(":"))
            {
                _driveLetter += ":";
            }
            matchDriveLetterWithSerial();
            return _serialNumber;
        }
        /// <summary>
        /// 得到序列号
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public string getSerialNumberFromDriveLetter1(string driveLetter)
        {
            _driveLetter = driveLetter.ToUpper();
            if (!_driveLetter.Contains(":"))
            {
                _driveLetter += ":";
            }
            matchDriveLetterWithSerial();
            return _serialNumber;
        }

        private void matchDriveLetterWithSerial()
        {
            string device, logicalDrivePartitionIdentifier;
            string antecedent, dependent;

            // Each row links a logical disk (Dependent) to a partition (Antecedent); the partition
            // key reads like "Disk #1, Partition #0", so the text before the comma minus its first
            // six characters leaves the disk number "1".
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition");
            foreach (ManagementObject mo in mos.Get())
            {
                dependent = getValueInQuotes(mo["Dependent"].ToString());
                antecedent = getValueInQuotes(mo["Antecedent"].ToString());
                var array = antecedent.Split(',');
                logicalDrivePartitionIdentifier = array[0].Remove(0, 6).Trim();

                if (dependent == _driveLetter)
                {
                    ManagementObjectSearcher mos2 = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    foreach (ManagementObject mo2 in mos2.Get())
                    {
                        device = mo2["Name"].ToString();

                        // For disk number 1 this matches the Name \\.\PHYSICALDRIVE1 and also
                        // requires InterfaceType USB; the single & evaluates both sides, and a
                        // non-USB disk leaves _serialNumber unchanged.
                        if (device == @"\\.\PHYSICALDRIVE" + logicalDrivePartitionIdentifier & mo2["InterfaceType"].ToString() == "USB")
                        {
                            // The whole PNPDeviceID is stored unparsed; callers search it for the
                            // marker text.
                            _serialNumber = mo2["PNPDeviceID"].ToString();
                        }
                    }
                    mos2.Dispose();
                }
            }
            mos.Dispose();
        }

        /// <summary>
        /// The value returned comes from the Win32_DiskDrive whose Name is the physical drive of the
        /// partition that holds diskName.
        /// </summary>
        public string GetDiskSN(string diskName)
        {
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition"))
            foreach (ManagementObject mo in mos.Get())
            {
                var dependent = getValueInQuotes(mo["Dependent"].ToString());
                var partitionIdentifier = getValueInQuotes(mo["Antecedent"].ToString()).Split(',')[0].Remove(0, 6).Trim();

                // Unlike matchDriveLetterWithSerial, diskName is compared as given ("C:" matches,
                // "c" does not), no USB check is made, and the first matching disk returns at
                // once.
                if (dependent == diskName)
                {
                    using (ManagementObjectSearcher mos2 = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                    foreach (ManagementObject mo2 in mos2.Get())
                    {
                        if (mo2["Name"].ToString() == @"\\.\PHYSICALDRIVE" + partitionIdentifier)
                        {
                            // For a last segment "A&B&C" this returns "B"; with no '&' the index
                            // fails and the catch falls back to the whole segment.
                            return parseSerialFromDeviceID2(mo2["PNPDeviceID"].ToString());
                        }
                    }
                }
            }
            return "";
        }


        private string parseSerialFromDeviceID(string deviceId)
        {
            string[] splitDeviceId = deviceId.Split('\\');
            int arrayLen = splitDeviceId.Length - 1;

            string[] serialArray;
            string serial;
            // Takes the text after the last backslash and before its first '&', so a device ID
            // ending in \ABC&0 gives "ABC".
            serialArray = splitDeviceId[arrayLen].Split('&');
            serial = serialArray[0];
            return serial;
        }

        private string parseSerialFromDeviceID2(string deviceId)
        {
            string[] splitDeviceId = deviceId.Split('\\');
            var i = splitDeviceId.Length - 1;

            string[] serialArray;
            string serial;
            serialArray = splitDeviceId[i].Split('&');
            try
            {
                serial = serialArray[1];
            }
            catch
            {
                serial = serialArray[0];
            }

            return serial;
        }

        private string getValueInQuotes(string inValue)
        {
            int firstQuote = 0;
            int secondQuote = 0;
            // Returns the text between the first two double quotes, e.g. DeviceID="E:" gives E:.
            // With no quote, or only one, the computed length is negative and Substring throws.
            firstQuote = inValue.IndexOf("\"");
            secondQuote = inValue.IndexOf("\"", (firstQuote + 1));
            return inValue.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
        }

        /// <summary>
        /// 是否账友宝
        /// </summary>
        /// <param name="字符"></param>
        /// <returns></returns>
        public bool 是否账友宝(string 字符)
        {
            // Matching is case-insensitive through upper-casing; a null argument throws here.
            字符 = 字符.ToUpper();
            return 字符.Contains("BELRETIA");
        }

        /// <summary>
        /// 得到D盘或E盘风名字
        /// </summary>
        /// <returns></returns>
        public string url()
        {
            // Returns the root, such as "E:\", of the first removable drive whose device ID
            // contains the marker. A null serial makes Trim throw, and the empty catch treats
            // that, like any other lookup failure, as no match.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType.ToString() == "Removable")
                {
                    try
                    {
                        var 序列号 = getSerialNumberFromDriveLetter(drive.ToString().Substring(0, 2)).Trim();
                        if (是否账友宝(序列号))
                        {
                            return drive.Name;
                        }
                    }
                    catch { }
                }
            }
            return "";
        }

        /// <summary>
        /// 得到D盘或E盘风名字
        /// </summary>
        /// <returns></returns>
        public DriveInfo url2()
        {
            // Returns the first removable drive with no marker check, or null; GetUPFstr builds on
            // this.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType.ToString() == "Removable")
                {
                    return drive;
                }
            }
            return null;
        }

        /// <summary>
        /// 得到D盘或E盘风名字对应的剩余空间
        /// </summary>
        /// <returns></returns>
        public long getSYKL()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType.ToString() == "Removable")
                {
                    // The serial lookup runs before the free-space read, so a drive whose lookup
                    // throws makes this method throw, not return 0. Only the key's drive counts.
                    var 序列号 = (getSerialNumberFromDriveLetter(drive.ToString().Substring(0, 2)) ?? "").Trim();
                    if (!是否账友宝(序列号))
                    {
                        continue;
                    }
                    try
                    {
                        // AvailableFreeSpace is in bytes and reflects the current user's quota; a
                        // drive that is not ready throws here and is reported as 0.
                        return drive.AvailableFreeSpace;
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// 得到序列号
        /// </summary>
        /// <returns></returns>
        public string GetSerialString()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType.ToString() == "Removable")
                {
                    try
                    {
                        var 序列号 = getSerialNumberFromDriveLetter(drive.ToString().Substring(0, 2)).Trim();
                        if (是否账友宝(序列号))
                        {
                            // Cuts the marker plus the five characters after it. If fewer than 13
                            // characters remain from the marker, "" is returned at once and later
                            // drives are not tried.
                            int 开始数 = 序列号.IndexOf("BELRETIA");
                            if (开始数 >= 0 && ((序列号.Length - 开始数) >= 13))
                            {
                                return 序列号.Substring(开始数, 13);
                            }
                            else
                            {
                                return "";
                            }
                        }
                    }
                    catch { }
                }
            }
            return "";
        }
        /// <summary>
        /// 得到序列号
        /// </summary>
        /// <returns></returns>
        public static string GetSerialString(string deviceName)
        {
            // Same extraction for one named drive; its letter is normalized, so "e" works, and any
            // exception, including a null serial, yields "".
            try
            {
                USBSerialNumber u1 = new USBSerialNumber();
                string c1 = u1.getSerialNumberFromDriveLetter(deviceName).Trim();
                int belretia_index1 = c1.IndexOf("BELRETIA");
                if (belretia_index1 >= 0 && ((c1.Length - belretia_index1) >= 13))
                {
                    return c1.Substring(belretia_index1, 13);
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 得到D盘或E盘盘符
        /// </summary>
        /// <returns></returns>
        public static string GetUPF()
        {
            string s = "";
            USBSerialNumber u = new USBSerialNumber();
            s = u.url();
            // With no marked drive the result comes from GetUPFstr: the root of the first
            // removable drive regardless of marker, or "" when there is none.
            if (s == "")
            {
                if (判断注册码()) return GetUPFstr();
                s = GetUPFstr();
            }
            else
            {
                // 获取盘符
                char tmp = s[0];

                // Accepts the drive at once if GetSerialString's result starts with ZYTJQ;
                // otherwise the reserved-area code decides.
                try
                {
                    // 获取序列号
                    if (u.GetSerialString().StartsWith("ZYTJQ"))
                        return s;
                    // 获取加密后得到的SN码
                    var sn = GetSN.根据盘符得到SN码(tmp);

                    // The root is returned only if the code equals the fixed value or contains
                    // 12345678r, otherwise ""; an exception returns its Message in place of a
                    // root.
                    if (sn == "KZiDUrV0kn45R3A5Emk/1O5aUoEFKlCPOLYe1DiCTlRYNn0Q2MZPMjXirmvYz+sSpctNGD1/4Z+SvAc8//S0TdO8JHFsll0uEzyocs/x7SdAeQAsL2/LKb0L3XcdNUqqbZU75nekGZK2jk3rI56CxZhFQJWHwOt3uI8cKifZYBo=")
                        return s;
                    else
                    {
                        if (sn.Contains("12345678r"))
                            return s;
                        else return "";
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return s;
        }
        /// <summary>
        /// 得到D盘或E盘1
        /// </summary>
        /// <returns></returns>
        public static string GetUPFstr()
        {
            USBSerialNumber u = new USBSerialNumber();
            var drive = u.url2();
            if (drive != null)
            {
                return drive.ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// 得到剩余空间MB
        /// </summary>
        /// <returns></returns>
        public static long Get剩余空间()
        {
            USBSerialNumber u = new USBSerialNumber();
            try
            {
                // Free megabytes of the marked drive, e.g. 2147483648 bytes / 1024 / 1024 = 2048;
                // no drive from GetUPF gives 99999. If anything throws, the chkdsk overload runs
                // on GetUPF's result and its decimal is truncated to long.
                if (GetUPF() != "")
                {
                    return u.getSYKL() / 1024 / 1024;
                }
                else
                {
                    return 99999;
                }
            }
            catch (Exception)
            {
                return (long)Get剩余空间(USBSerialNumber.GetUPF());
            }
        }

        public static decimal Get剩余空间(string 盘符)
        {
            try
            {
                String info = "";
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("chkdsk");
                // Runs chkdsk without /f, which only reports; the argument keeps letters, colons
                // and backslashes only, so "E:\" passes unchanged and a null becomes "".
                startInfo.Arguments = Regex.Replace(盘符 ?? "", @"[^A-Za-z:\\]", "");
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                startInfo.UseShellExecute = false;
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(startInfo);
                System.IO.StreamReader output = p.StandardOutput;
                // The first output line is dropped; the whole stream is read before WaitForExit so
                // the child cannot stall on a full output pipe.
                output.ReadLine();
                System.Collections.Generic.List<string> arrOutputInfo = new System.Collections.Generic.List<string>();
                while (!output.EndOfStream)
                {
                    String line = output.ReadLine();
                    arrOutputInfo.Add(line);
                }
                p.WaitForExit();
                p.Close();
                output.Close();
                foreach (string item in arrOutputInfo)
                {
                    // Takes the first line containing "KB 可用" (available kilobytes); without such
                    // a line the method returns 1, and any failure returns 0.
                    if (item.Contains("KB 可用"))
                    {
                        info = item;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(info))
                {
                    return 1;
                }
                else
                {
                    // The number before the first 'K' is parsed and divided by 1024, so "2048000
                    // KB 可用" gives 2000 MB; the text must parse under the current culture or the
                    // catch returns 0.
                    var val = Convert.ToDecimal(info.Split('K')[0].Trim());
                    return val / 1024;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 判断注册码
        /// </summary>
        /// <returns></returns>
        public static bool 判断注册码()
        {
            USBSerialNumber u = new USBSerialNumber();
            // With no removable drive GetUPFstr is "", so the path becomes \data\xlh.txt on the
            // current drive's root; the result is false whether or not the file exists.
            var d = GetUPFstr() + "\\data\\xlh.txt";
            if (File.Exists(d))
            {
                FileStream fs = File.Open(d, FileMode.Open);
                var list1 = new System.Collections.Generic.List<string>();
                using (StreamReader sr = new StreamReader(fs))
                {
                    while (!sr.EndOfStream)
                    {
                        var item1 = sr.ReadLine();
                        break;
                    }
                }
                fs.Close();
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// 得到C盘序列号
        /// </summary>
        /// <returns></returns>
        public static string 得到C盘序列号()
        {
            USBSerialNumber u = new USBSerialNumber();
            // Passes "C:" in exactly the form GetDiskSN compares; the result is the parsed part of
            // that disk's PNPDeviceID, or "".
            return u.GetDiskSN("C:");
        }

        /// <summary>
        /// 得到U盘序列号
        /// </summary>
        /// <returns></returns>
        public static string 获取U盘SN()
        {
            try
            {
                USBSerialNumber u = new USBSerialNumber();
                return u.GetSerialString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string GetSecretKey(char _盘符 = 'A')
        {
            // 'A' is the default meaning no drive was given: it is replaced by the first character
            // of GetUPF's result when that result is non-empty.
            if (_盘符 == 'A')
            {
                var u = GetUPF();
                if (!string.IsNullOrEmpty(u))
                {
                    _盘符 = u[0];
                }
            }

            try
            {
                // 获取加密后得到的SN码
                var sn = GetSN.根据盘符得到SN码(_盘符);

                // Returns the reserved-area code itself when it passes the same two checks GetUPF
                // applies, otherwise "".
                if (sn == "KZiDUrV0kn45R3A5Emk/1O5aUoEFKlCPOLYe1DiCTlRYNn0Q2MZPMjXirmvYz+sSpctNGD1/4Z+SvAc8//S0TdO8JHFsll0uEzyocs/x7SdAeQAsL2/LKb0L3XcdNUqqbZU75nekGZK2jk3rI56CxZhFQJWHwOt3uI8cKifZYBo=")
                    return sn;
                else
                {
                    if (sn.Contains("12345678r"))
                        return sn;
                    else return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static bool VerfySecretKey(string driveName)
        {
            try
            {
                // Only an exact match with the fixed value passes here, not the 12345678r case; an
                // empty driveName throws inside the try and gives false.
                var sn = GetSN.根据盘符得到SN码(driveName[0]);
                if (sn == "KZiDUrV0kn45R3A5Emk/1O5aUoEFKlCPOLYe1DiCTlRYNn0Q2MZPMjXirmvYz+sSpctNGD1/4Z+SvAc8//S0TdO8JHFsll0uEzyocs/x7SdAeQAsL2/LKb0L3XcdNUqqbZU75nekGZK2jk3rI56CxZhFQJWHwOt3uI8cKifZYBo=")
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }



        public static string GetZYBDriverName()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Reading DriveFormat on a drive that is not ready throws, and the empty catch
                    // turns that into skipping the drive; only a ready CD drive with this fixed
                    // volume label is returned.
                    if (drive.DriveFormat == "CDFS" && drive.DriveType == DriveType.CDRom && drive.IsReady && drive.VolumeLabel == "ellalor")
                    {
                        return drive.Name;
                    }
                }
                catch
                {

                }
            }
            return "";
        }

        /// <summary>
        /// 得到驱动器的剩余空间
        /// </summary>
        /// <param name="name">驱动器名称</param>
        public static int GetDriverFieeSize(string name)
        {
            foreach (var item in DriveInfo.GetDrives())
            {
                if (item.Name == name)
                {
                    // name must equal DriveInfo.Name exactly, trailing backslash included, as in
                    // "E:\". The megabyte count is truncated and then incremented, so 1.5 MB free
                    // gives 2 and 0 bytes gives 1, while no matching drive gives 0.
                    return (int)(item.TotalFreeSpace / 1024 / 1024 + 1);
                }
            }
            return 0;
        }
    }
}
