/*
 * Static helpers for SQL Server work over ADO.NET: testing a connection string, listing user
 * databases, backing a database up to a file, measuring its size, reading the server version and
 * shrinking its log. The backup and shrink methods first run select @@version and close the
 * connection, then reopen it for the real statement, using SQL Server 2000 syntax when the version
 * prefix contains 2000. Database names go through QuoteName and file paths through EscapeSqlString
 * before being joined into SQL text. Connection strings come from AutoBackConfig, either
 * Connstring or one built from GetServerConnConfig.
 */
using BRIVEVEL.Utility.Library;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using BELRETIA.Config.Library;
namespace BELRETIA.DB.Library
{
    /// <summary>
    /// Holds no fields, so each method builds and opens its own connection and nothing is shared
    /// between calls.
    /// </summary>
    public class MSSQLHelper
    {
        /// <summary>
        /// 测试SQL连接
        /// </summary>
        /// <param name="connstring"></param>
        /// <returns></returns>
		public static bool TestConnstring (string connstring)
		{
            // Opening is the whole test. Any exception yields false, whether it comes from a
            // malformed string in the constructor or from a failed login or unreachable server in
            // Open.
            try
            {
                SqlConnection connection = new SqlConnection(connstring);

                connection.Open();

                connection.Close();

                return true;
            }
			catch 
			{
                return false;
            }
        }
        /// <summary>
        /// 获取账套列表
        /// </summary>
        /// <returns></returns>
        public static List<String> GetMSDBList()
        {
            List<String> list = new List<string>();
            // Master..SysDatabases lists every database on the instance. Filtering below keeps the
            // row order, so the returned list stays sorted by name.
            string QueryStr = "SELECT Name FROM Master..SysDatabases ORDER BY Name";
            var atsconn = new SqlConnection(AutoBackConfig.Connstring);
            SqlCommand myCommand = new SqlCommand(QueryStr, atsconn);
            try
            {
                atsconn.Open();
                IDataReader myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    // The query selects Name but the column is read as "name". SqlDataReader falls
                    // back to a case-insensitive match, so both spellings resolve.
                    string realdbname = myReader["name"].ToString();
                    // Drops the system databases, the sample databases and the Reporting Services
                    // databases, including named-instance ones such as ReportServer$X. The
                    // comparisons are case-sensitive, so only these exact spellings are excluded.
                    if (realdbname != "master" && realdbname != "Northwind" && realdbname != "model"
                        && realdbname != "tempdb" && realdbname != "msdb" && realdbname != "pubs"
                        && realdbname != "ReportServerTempDB" && realdbname != "ReportServer"
                        && !realdbname.StartsWith("ReportServer$"))
                    {
                        list.Add(realdbname);
                    }
                }
                myReader.Close();
                atsconn.Close();
            }
            catch (SqlException)
            {
                // Only SqlException is caught. Rows added before the failure stay in the list, so
                // a partial list can be returned.
                if (atsconn.State != ConnectionState.Closed)
                {
                    atsconn.Close();
                }
            }
            return list;
        }
        /// <summary>
        /// 备份指定的数据库到指定的目录下面
        /// </summary>
        /// <param name="basepath"></param>
        /// <param name="dbname"></param>
        /// <param name="backupname"></param>
        /// <returns></returns>
        public static string BackUpDB(string basepath, string dbname, string backupname)
        {
            // basepath must end with a separator because "data\\" is appended directly. For
            // example, basepath D:\zyt\ and backupname a.bak give D:\zyt\data\a.bak. The directory
            // is checked on this machine, but BACKUP writes through the SQL Server service, so the
            // path must mean the same place to both.
            if (!Directory.Exists(basepath))
            {
                return "账友通未连接";
            }
            ///判断账套备份目录  
            if (!Directory.Exists(basepath + "data\\"))
            {
                Directory.CreateDirectory(basepath + "data\\");
            }
            DirectoryInfo dataBackupDirInfo = new DirectoryInfo(basepath + "data\\");
            dataBackupDirInfo.Attributes = FileAttributes.Normal & FileAttributes.Directory;

            AutoBackConfig.ReadyConnstring();
            var conn = new SqlConnection(AutoBackConfig.Connstring);
            try
            {
                string SQLVERSION = "";
                string QueryStr1 = "select @@version";
                conn.Open();
                SqlCommand myCommand1 = new SqlCommand(QueryStr1, conn);
                myCommand1.CommandTimeout = 0;
                object version = myCommand1.ExecuteScalar();
                if (version != null)
                {
                    // Spaces are removed and the first 22 characters are kept, so "Microsoft SQL
                    // Server 2000 - 8.00..." becomes "MicrosoftSQLServer2000", exactly 22
                    // characters. A shorter result makes Substring throw, and that lands in the
                    // catch as a backup failure.
                    SQLVERSION = version.ToString().Replace(" ", "").Substring(0, 22);
                }
                conn.Close();

                string QueryStr = "";

                // Only a prefix containing 2000 gets the statement without WITH CHECKSUM. A null
                // @@version leaves SQLVERSION empty, which selects the CHECKSUM form.
                if (SQLVERSION.Contains("2000"))
                {
                    // Bracket-quoting the name and doubling quotes in the path keep a name
                    // containing ] or a path containing ' as one identifier and one literal.
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(basepath + "data\\" + backupname) + "'";
                }
                else
                {
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(basepath + "data\\" + backupname) + "' WITH CHECKSUM;";
                }
                conn.Open();
                SqlCommand myCommand = new SqlCommand(QueryStr, conn);

                // A CommandTimeout of 0 removes the client-side time limit, since backing up a
                // large database can outlast the default 30 seconds.
                myCommand.CommandTimeout = 0;

                myCommand.ExecuteNonQuery();

                conn.Close();
                return "ok";
            }
            catch (Exception exp)
            {
                Log.WriteLog("第一次备份数据库失败:DataBase Name:" + dbname + ",错误信息:" + exp.Message + ", StackTrace:" + exp.StackTrace, false);
                conn.Close();
                // Spaces are stripped so the server's localized text matches the phrases below
                // whatever its spacing around the quotes, while the disk-space phrase is checked
                // on the unstripped message. Checks run in order and the first match wins. An
                // unmatched error returns the raw message.
                string msginfo = exp.Message.Replace(" ", "");

                if (msginfo.Contains("上发生不可恢复的I/O错误") && exp.Message.Contains("磁盘空间不足"))//空间不足
                {
                    return "账友通空间不足";
                }
                else if (msginfo.Contains("数据库'" + dbname + "'离线") || msginfo.Contains("数据库'" + dbname + "'脱机"))//数据库脱机
                {
                    return "账套脱机";
                }
                else if (msginfo.Contains("数据库'" + dbname + "'不存在") || msginfo.Contains("没有找到具有该名称的条目"))//账套已经被删除
                {
                    return "账套不存在";
                }
                else if (exp.Message.Contains("文件不可访问"))
                {
                    return "账套状态异常";
                }
                else
                {
                    return exp.Message;
                }
            }
        }

        /// <summary>
        /// 备份账套进行断网备份用备份指定的数据库到固定的目录
        /// </summary>
        /// <returns></returns>
        public static string BackUpDBOfPlus(string dbname, string backupname)
        {
            // The target directory here is fixed and created when missing, so unlike BackUpDB
            // there is no not-connected result.
            string plusbackuppath = "C:\\BELRETIATemps\\NewBackUp\\";

            ///判断账套备份目录  
            if (!Directory.Exists(plusbackuppath))
            {
                Directory.CreateDirectory(plusbackuppath);
            }
            DirectoryInfo dataBackupDirInfo = new DirectoryInfo(plusbackuppath);
            dataBackupDirInfo.Attributes = FileAttributes.Normal & FileAttributes.Directory;

            AutoBackConfig.ReadyConnstring();
            var conn = new SqlConnection(AutoBackConfig.Connstring);
            try
            {
                string SQLVERSION = "";
                string QueryStr1 = "select @@version";
                conn.Open();
                SqlCommand myCommand1 = new SqlCommand(QueryStr1, conn);
                myCommand1.CommandTimeout = 0;
                object version = myCommand1.ExecuteScalar();
                if (version != null)
                {
                    SQLVERSION = version.ToString().Replace(" ", "").Substring(0, 22);
                }
                conn.Close();

                string QueryStr = "";

                if (SQLVERSION.Contains("2000"))
                {
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(plusbackuppath + backupname) + "';";
                }
                else
                {
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(plusbackuppath + backupname) + "' WITH CHECKSUM;";
                }
                conn.Open();
                SqlCommand myCommand = new SqlCommand(QueryStr, conn);
                myCommand.CommandTimeout = 0;
                myCommand.ExecuteNonQuery();

                conn.Close();
                return "ok";
            }
            catch (Exception exp)
            {
                Log.WriteLog("第一次备份数据库失败:DataBase Name:" + dbname + ",错误信息:" + exp.Message + ", StackTrace:" + exp.StackTrace, false);
                conn.Close();
                string msginfo = exp.Message.Replace(" ", "");

                if (msginfo.Contains("上发生不可恢复的I/O错误") && exp.Message.Contains("磁盘空间不足"))//空间不足
                {
                    return "磁盘空间不足";
                }
                else if (msginfo.Contains("数据库'" + dbname + "'离线"))//数据库脱机
                {
                    return "账套脱机";
                }
                else if (msginfo.Contains("数据库'" + dbname + "'不存在") || msginfo.Contains("没有找到具有该名称的条目"))//账套已经被删除
                {
                    return "账套不存在";
                }
                else if (exp.Message.Contains("文件不可访问"))
                {
                    return "账套状态异常";
                }
                else
                {
                    // Any error not classified above triggers one retry without WITH CHECKSUM on a
                    // reopened connection. If the retry also fails, its message is returned, and
                    // both failures are logged.
                    try
                    {
                        conn.Open();
                        string QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(plusbackuppath + backupname) + "';";
                        SqlCommand myCommand = new SqlCommand(QueryStr, conn);
                        myCommand.CommandTimeout = 0;
                        myCommand.ExecuteNonQuery();
                        conn.Close();
                        return "ok";
                    }
                    catch (Exception exp2)
                    {
                        Log.WriteLog("第二次备份数据库失败:DataBase Name:" + dbname + ",错误信息:" + exp2.Message + ", StackTrace:" + exp2.StackTrace, false);
                        conn.Close();
                        return exp2.Message;
                    }
                }
            }
        }

        /// <summary>
        /// 备份指定的数据库到指定的目录下面,带校验
        /// </summary>
        /// <returns>示例：\\Sql  superviso\backup\1111.dat</returns>
        public static string BackUpServerDb(string zytsn, string dbname, string backupname, string serverpath)
        {
            // Uses the server described by GetServerConnConfig, not AutoBackConfig.Connstring. The
            // string names no database, so USE master switches context explicitly.
            ServerConnConfig connconfig = AutoBackConfig.GetServerConnConfig();
            string connstring = "Data Source=" + connconfig.ServerDbHost + ";User Id=" + connconfig.Uid + ";PassWord=" + connconfig.Password + ";";
            var conn = new SqlConnection(connstring);
            try
            {
                string SQLVERSION = "";
                string QueryStr1 = "select @@version";
                conn.Open();
                SqlCommand myCommand1 = new SqlCommand(QueryStr1, conn);
                myCommand1.CommandTimeout = 0;
                object version = myCommand1.ExecuteScalar();
                if (version != null)
                {
                    SQLVERSION = version.ToString().Replace(" ", "").Substring(0, 22);
                }
                conn.Close();

                string QueryStr = "";

                if (SQLVERSION.Contains("2000"))
                {
                    // The file goes into a subfolder named by zytsn, and serverpath must end with
                    // a separator. For example, \\host\backup\, 1111 and a.bak give
                    // \\host\backup\1111\a.bak. No directory is created here, so the server must
                    // already be able to reach that folder.
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(serverpath + zytsn + "\\" + backupname) + "'";
                }
                else
                {
                    QueryStr = "USE master;BACKUP DATABASE " + QuoteName(dbname) + " TO Disk='" + EscapeSqlString(serverpath + zytsn + "\\" + backupname) + "' WITH CHECKSUM;";
                }
                conn.Open();
                SqlCommand myCommand = new SqlCommand(QueryStr, conn);
                myCommand.CommandTimeout = 0;
                myCommand.ExecuteNonQuery();

                conn.Close();
                return "ok";
            }
            catch (Exception exp)
            {
                Log.WriteLog("第一次备份数据库失败:DataBase Name:" + dbname + ",错误信息:" + exp.Message + ", StackTrace:" + exp.StackTrace, false);
                conn.Close();
                string msginfo = exp.Message.Replace(" ", "");

                if (msginfo.Contains("上发生不可恢复的I/O错误") && exp.Message.Contains("磁盘空间不足"))//空间不足
                {
                    return "账友通空间不足";//服务器可以通用提示
                }
                else if (msginfo.Contains("数据库'" + dbname + "'离线") || msginfo.Contains("数据库'" + dbname + "'脱机"))//数据库脱机
                {
                    return "账套脱机";
                }
                else if (msginfo.Contains("数据库'" + dbname + "'不存在") || msginfo.Contains("没有找到具有该名称的条目"))//账套已经被删除
                {
                    return "账套不存在";
                }
                else if (exp.Message.Contains("文件不可访问"))
                {
                    return "账套状态异常";
                }
                else
                {
                    // Unclassified errors collapse to one fixed string, and the detailed message
                    // survives only in the log written above.
                    return "其他错误";
                }
            }
        }
        /// <summary>
        /// 获取账套大小
        /// </summary>
        /// <param name="db_name"></param>
        /// <returns></returns>
        public static double GetDBSize(string db_name)
        {
            // Returns megabytes. A failure of any kind, including a missing database, yields 0,
            // which is indistinguishable from an empty result.
            var conn = new SqlConnection(AutoBackConfig.Connstring);
            try
            {
                string dbref = QuoteName(db_name);
                // Adds the first file of filegroup 1 (the primary data file) to the first file
                // with groupid 0 (a log file). sysfiles.size counts 8 KB pages, so pages × 8192 /
                // 1024 / 1024 gives MB: 1280 pages is 10 MB. Each part is selected over files
                // whose names don't end in _Log, so if no file passes that filter, the part and
                // the sum are NULL.
                string QueryStr = "select ((select top 1 (convert(float,(select top 1 size from " + dbref + ".[dbo].[sysfiles] where groupid=1)) * (8192.0/1024.0)/1024) as size from " + dbref + ".[dbo].[sysfiles] where name not like '%_Log')+(select top 1 (convert(float,(select top 1 size from " + dbref + ".[dbo].[sysfiles] where groupid=0)) * (8192.0/1024.0)/1024) as size from " + dbref + ".[dbo].[sysfiles] where name not like '%_Log')) as size";
                SqlCommand sqlCommand = new SqlCommand(QueryStr, conn);
                conn.Open();
                double size = Convert.ToDouble(sqlCommand.ExecuteScalar());
                conn.Close();
                return size;
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return 0;
            }
        }
        /// <summary>
        /// 获取SQL SERVER 数据库版本
        /// </summary>
        /// <returns></returns>
        public static String GetSqlServerVersion()
        {
            // The outer try covers failures before any connection exists, in ReadyConnstring or
            // the SqlConnection constructor. The inner one covers query failures and closes the
            // connection. Both return an empty string, the same value a null @@version gives.
            try
            {
                AutoBackConfig.ReadyConnstring();
                var conn = new SqlConnection(AutoBackConfig.Connstring);
                try
                {
                    string SQLVERSION = "";
                    string QueryStr1 = "select @@version";
                    conn.Open();
                    SqlCommand myCommand1 = new SqlCommand(QueryStr1, conn);
                    myCommand1.CommandTimeout = 0;
                    object version = myCommand1.ExecuteScalar();
                    if (version != null)
                    {
                        // Returns the same 22-character prefix without spaces that the backup
                        // methods test, such as MicrosoftSQLServer2008, so it suits Contains
                        // checks rather than equality.
                        SQLVERSION = version.ToString().Replace(" ", "").Substring(0, 22);
                    }
                    conn.Close();
                    return SQLVERSION;
                }
                catch (Exception)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 数据库收缩
        /// </summary>
        /// <param name="dbname"></param>
        public static string ShrinkageDataBase(string dbname)
        {
			AutoBackConfig.ReadyConnstring();
			var connstring = AutoBackConfig.Connstring;
			var config = AutoBackConfig.GetAutoBackConfig();
			// ConnType 2 switches to the server connection that BackUpServerDb builds. Any other
			// value keeps AutoBackConfig.Connstring.
			if (config.ConnType == 2)
			{
				var connconfig = AutoBackConfig.GetServerConnConfig();
				connstring = "Data Source=" + connconfig.ServerDbHost + ";User Id=" + connconfig.Uid + ";PassWord=" + connconfig.Password + ";";
			}
			var conn = new SqlConnection(connstring);
            try
            {
                string SQLVERSION = "";

                string QueryStr1 = "select @@version";
                conn.Open();

                SqlCommand myCommand1 = new SqlCommand(QueryStr1, conn);

                myCommand1.CommandTimeout = 0;

                object version = myCommand1.ExecuteScalar();

                if (version != null)
                {
                    SQLVERSION = version.ToString().Replace(" ", "").Substring(0, 22);
                }
                conn.Close();

                string QueryStr = "";

                if (SQLVERSION.Contains("2000"))
                {
                    // The 2000 batch finds the log file by a name containing _Log and shrinks it
                    // without a target size.
                    QueryStr = "USE  @p1\r\ndeclare  @id int \r\nselect  @id=fileid from sysfiles as t1 where t1.name like '%_Log%'\r\nDBCC SHRINKFILE(@id)";
                    // @p1 is a text placeholder, not a parameter, and Replace swaps every
                    // occurrence for the bracket-quoted name. Variables such as @id and @DB_LOG
                    // don't contain that sequence and pass through unchanged, so any new variable
                    // must avoid it too.
                    QueryStr = QueryStr.Replace("@p1", QuoteName(dbname));
                }
                else
                {
                    // The log is truncated under SIMPLE recovery to a target of 11 MB, then the
                    // database goes back to the recovery model it had before (a SIMPLE one stays
                    // SIMPLE).
                    QueryStr = "USE  @p1\r\ndeclare  @DB_LOG nvarchar(300)   \r\ndeclare  @RECOVERY nvarchar(60)   \r\nselect @DB_LOG=name from SYS.database_files where type_desc='LOG'  \r\nselect @RECOVERY=recovery_model_desc from sys.databases where database_id=DB_ID()  \r\nUSE [master] \r\nALTER DATABASE @p1 SET RECOVERY SIMPLE WITH NO_WAIT \r\nALTER DATABASE @p1 SET RECOVERY SIMPLE \r\nUSE @p1 \r\nDBCC SHRINKFILE (@DB_LOG , 11, TRUNCATEONLY) \r\nIF @RECOVERY='FULL' ALTER DATABASE @p1 SET RECOVERY FULL WITH NO_WAIT \r\nIF @RECOVERY='BULK_LOGGED' ALTER DATABASE @p1 SET RECOVERY BULK_LOGGED WITH NO_WAIT";

                    QueryStr = QueryStr.Replace("@p1", QuoteName(dbname));
                }

                conn.Open();
                SqlCommand myCommand = new SqlCommand(QueryStr, conn);
                myCommand.CommandTimeout = 0;
                // ExecuteScalar runs the whole batch and its result is discarded. An error in any
                // statement of the batch surfaces as an exception, and its message is returned.
                myCommand.ExecuteScalar();
                conn.Close();
                return "ok";
            }
            catch (Exception exp)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return exp.Message;
            }
        }

        /// <summary>
        /// Wraps a name as a bracketed identifier and doubles any closing bracket, so a]b becomes
        /// [a]]b] and null becomes [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a '...' literal, so O'Neil becomes
        /// O''Neil. Null becomes an empty string.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
    }
}
