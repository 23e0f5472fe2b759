/*
 * Appends timestamped lines to text files in a Logs folder under the application base directory,
 * keeping regular and run logs apart by file prefix. Each call first reads the current file to
 * decide whether a day header must be written and whether a boot-time message is already there,
 * then appends. Any exception is swallowed, so logging never fails the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace BRIVEVEL.Utility.Library
{
    public class Log
    {
        public static void WriteLog(string msg, bool isrunlog = false)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!Directory.Exists(path + @"Logs\"))
                {
                    Directory.CreateDirectory(path + @"Logs\");
                }

                DateTime nt = DateTime.Now;

                string prestring = isrunlog ? "RunLog-" : "Log-";
                string filename = "";
                // Days fall into six-day groups, each file named by a fixed day number: days 1-6
                // go to -06, 7-12 to -12, 13-18 to -18, 19-24 to -24 and 25-31 to -30. So day 14
                // writes to the -18 file. Those digits are literal text in the format string.
                if (nt.Day <= 6)
                {
                    filename = prestring + nt.ToString("yyyy-MM-06") + ".txt";
                }
                else if (nt.Day <= 12)
                {
                    filename = prestring + nt.ToString("yyyy-MM-12") + ".txt";
                }
                else if (nt.Day <= 18)
                {
                    filename = prestring + nt.ToString("yyyy-MM-18") + ".txt";
                }
                else if (nt.Day <= 24)
                {
                    filename = prestring + nt.ToString("yyyy-MM-24") + ".txt";
                }
                else if (nt.Day <= 31)
                {
                    filename = prestring + nt.ToString("yyyy-MM-30") + ".txt";
                }

                bool hasDayHeader = false;
                bool isBootTimeLogged = false;
                if (File.Exists(path + @"Logs\" + filename))
                {
                    string getlogstring = File.ReadAllText(path + @"Logs\" + filename, Encoding.UTF8);
                    // Matches the inner part of the header written below, so each file gets one
                    // header per calendar day.
                    if (getlogstring.Contains("※※※" + nt.ToString("MM月dd日") + "※※※"))
                    {
                        hasDayHeader = true;
                    }
                    // A message containing 系统开机时间 is written only once per file. If the exact same
                    // text is already there, the call returns without writing.
                    if (msg.Contains("系统开机时间") && getlogstring.Contains(msg))
                    {
                        isBootTimeLogged = true;
                    }
                }
                if (isBootTimeLogged)
                {
                    return;
                }
                if (!hasDayHeader)
                {
                    File.AppendAllText(path + @"Logs\" + filename, "\r\n \r\n※※※※※※※※※※※" + nt.ToString("MM月dd日") + "※※※※※※※※※※※\r\n \r\n", Encoding.UTF8);
                }
                File.AppendAllText(path + @"Logs\" + filename, nt.ToString("MM-dd HH:mm:ss ") + msg + "\r\n", Encoding.UTF8);

            }
            catch (Exception)
            {
            }
        }
    }
}
