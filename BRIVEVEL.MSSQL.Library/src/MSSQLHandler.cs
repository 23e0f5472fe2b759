/*
 * Static helpers run SQL Server commands and queries through ADO.NET. Most calls pick a connection
 * string (the MSDC app setting when none is passed), build a SqlConnection, run a SqlCommand with
 * optional parameters, stored-procedure type or timeout, and close the connection before
 * returning. Writes report success as a bool, table queries return a DataTable, scalar queries
 * return an object, and reader calls hand back an open SqlDataReader. Overloads that take a
 * SqlTransaction run on the caller's connection and leave committing to the caller, with
 * SqlTransCommit as the commit step. The remaining methods list databases and local SQL Server
 * services, test connections, estimate a database's size, check for a table, and map query rows
 * onto objects by property name.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System;
using System.Configuration;
using System.Net;
using System.ServiceProcess;
using System.Reflection;

namespace BRIVEVEL.MSSQL.Library
{
    /// <summary>
    /// Every member is static and the class has no fields, so calls share only the configuration
    /// setting and any transaction the caller passes. The overloads follow common conventions. An
    /// empty connstring selects the configured connection. A negative timeout keeps the command's
    /// default. A throwException flag chooses between rethrowing a failure and returning a neutral
    /// value: false, an empty table, null, or the list gathered so far.
    /// </summary>
    public class MSSQLHandler
    {
        #region 连接数据库
        /// <summary>
        /// Builds a connection from the MSDC entry in appSettings but does not open it, so the
        /// caller opens and closes it. A malformed connection string fails here, in the
        /// SqlConnection constructor, and that exception is passed on.
        /// </summary>
        public static SqlConnection GetConn()
        {
            try
            {
                // A missing MSDC key yields null, which SqlConnection accepts as an empty
                // connection string. The failure then only shows when Open is called.
                string constr = ConfigurationManager.AppSettings["MSDC"];
                SqlConnection conn = new SqlConnection(constr);
                return conn;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Same as the parameterless form but with an explicit connection string, so no
        /// configuration is read.
        /// </summary>
        public static SqlConnection GetConn(string connstring)
        {
            try
            {
                SqlConnection conn = new SqlConnection(connstring);
                return conn;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region 增删改操作SqlAction

        #region 通过SQL语句执行结果，返回布尔值表示成功或失败
        /// <summary>
        /// Runs a non-query command on a new connection and returns true once ExecuteNonQuery
        /// returns, whatever the affected row count. Any exception, SQL or otherwise, becomes false
        /// with the connection closed. For example, a timeout of 0 sets no time limit, while the
        /// default of -1 keeps SqlCommand's own 30-second default.
        /// </summary>
        public static bool SqlExcute(string sql, bool isStoredProcedure = false, string connstring = "", int timeout = -1)
        {
            // The connection is created before the try block, so a malformed connection string
            // throws to the caller instead of returning false.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                // With this flag set, sql is taken as the procedure name rather than as a
                // statement such as EXEC.
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                // The connection stays open only for the single ExecuteNonQuery, and Close hands
                // it back to the connection pool.
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                // Close runs only if the connection got past Closed, so a failure at Open and a
                // failure in the command both end with a closed connection.
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// 通过SQL语句执行结果，返回布尔值表示成功或失败
        /// 可以连接多库查询
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool SqlExcute(string sql, string connstring = "", int timeout = -1)
        {
            // Text-only variant with no stored-procedure option. SqlException and every other
            // exception end the same way: the connection is closed and false is returned.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (SqlException)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                return false;
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
        }


        /// <summary>
        /// 通过SQL语句执行结果，返回布尔值表示成功或失败
        /// 可以抛出异常
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool SqlExcute(string sql, bool throwException, string connstring)
        {
            // Variant without a timeout in which throwException decides the result of a failure.
            // When true, the caught exception is rethrown after the connection is closed; when
            // false, false is returned. An empty connstring still falls back to the configured
            // connection.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                if (throwException)
                {
                    throw e;
                }

                return false;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                if (throwException)
                {
                    throw e;
                }

                return false;
            }
        }

        /// <summary>
        /// Runs a non-query inside a caller-owned transaction, on that transaction's already-open
        /// connection. Nothing is opened, closed, committed or rolled back here. A null trans
        /// throws NullReferenceException out of the method, because only SqlException is caught.
        /// </summary>
        public static bool SqlExcute(string sql, SqlTransaction trans, bool isStoredProcedure = false, int timeout = -1)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(sql, trans.Connection);
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command's Transaction property names that transaction. This
                // assignment must therefore come before ExecuteNonQuery.
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlException)
            {
                // A SqlException leaves the transaction pending, so the caller can still commit or
                // roll back. Other exceptions, such as InvalidOperationException from a closed
                // connection, reach the caller.
                return false;
            }
        }
        #endregion

        #region 执行带参数的sql语句
        /// <summary>
        /// Parameterized form of the first overload. A null param list makes ToArray throw, and the
        /// general catch turns that into false like any other failure.
        /// </summary>
        public static bool SqlExcute(string sql, List<SqlParameter> param, bool isStoredProcedure = false, string connstring = "", int timeout = -1)
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                // A SqlParameter can belong to only one command's collection at a time. Passing
                // the same parameter objects to a second call throws ArgumentException, which here
                // also ends as false, so build new parameters for each call.
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Parameterized text command with choices of connection string and timeout. Failures of
        /// any kind return false.
        /// </summary>
        public static bool SqlExcute(string sql, List<SqlParameter> param, string connstring = "", int timeout = -1)
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Calls with exactly sql and a parameter list bind to this overload, because C# prefers
        /// the candidate that needs no default arguments. It always uses the configured connection
        /// and the command's default timeout.
        /// </summary>
        public static bool SqlExcute(string sql, List<SqlParameter> param)
        {
            SqlConnection conn = GetConn();

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (SqlException)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return false;
            }
        }
        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        /// <param name="throwException"></param>
        /// <returns></returns>
        public static bool SqlExcute(string sql, List<SqlParameter> param, bool throwException, string connstring)
        {

            // Parameterized variant whose throwException flag either rethrows the caught failure
            // after closing the connection or, when unset, returns false.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwException)
                {
                    throw e;
                }
                return false;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwException)
                {
                    throw e;
                }
                return false;
            }
        }

        /// <summary>
        /// Parameterized non-query inside the caller's transaction. The three-argument SqlCommand
        /// constructor sets both the connection and the transaction. Every exception becomes false,
        /// including one from a null param list or a null trans, and the transaction is left
        /// pending for the caller.
        /// </summary>
        public static bool SqlExcute(string sql, List<SqlParameter> param, SqlTransaction trans, bool isStoredProcedure = false, int timeout = -1)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans);
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (timeout >= 0)
                {
                    cmd.CommandTimeout = timeout;
                }
                cmd.Parameters.AddRange(param.ToArray());
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #endregion

        #region 事务相关
        /// <summary>
        /// Commits the given transaction and returns true; it never returns false. A SqlException
        /// is rethrown, and other exceptions pass through unchanged, such as
        /// InvalidOperationException when the transaction has already completed. The connection
        /// stays open after the commit for the caller to close.
        /// </summary>
        public static bool SqlTransCommit(SqlTransaction trans)
        {
            try
            {
                trans.Commit();
                return true;
            }
            catch (SqlException e)
            {
                throw e;
            }
        }
        #endregion

        #region 查询操作SqlQuery
        /// <summary>
        /// Returns the first result set of a query as a DataTable, or a new empty table when
        /// anything fails. An empty table therefore stands for either no rows or a failure.
        /// </summary>
        public static DataTable GetTable(string sql, bool isStoredProcedure = false, string connstring = "")
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (isStoredProcedure)
                    cmd.CommandType = CommandType.StoredProcedure;
                // The connection is not opened here because Fill opens a closed connection itself
                // and closes it again when done. The Close that follows therefore finds it already
                // closed in the normal path.
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                // A batch that returns no result set, such as a plain UPDATE, leaves Tables empty,
                // so indexing it throws and the catch returns an empty table. When there are
                // several result sets, only the first is returned.
                return ds.Tables[0];
            }
            catch
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
        }

        /// <summary>
        /// 执行查询，返回结果表，失败时返回空表
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static DataTable GetTable(string sql, string connstring = "")
        {
            // Text-only query on the configured or given connection. Every failure yields an empty
            // table.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                return ds.Tables[0];
            }
            catch (SqlException)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
        }

        /// <summary>
        /// 执行查询，返回结果表，可以抛出异常
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="throwException"></param>
        /// <returns></returns>
        public static DataTable GetTable(string sql, string connstring, bool throwException)
        {
            // Query variant that rethrows a failure when throwException is true and otherwise
            // returns an empty table. The unparameterized GetEntityFromDataTable reads its rows
            // through this overload.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                return ds.Tables[0];
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwException) throw e;
                return new DataTable();
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwException) throw e;
                return new DataTable();
            }
        }

        #region 执行带参数的sql语句
        /// <summary>
        /// Parameterized query with an optional stored-procedure type. A null param list, or any
        /// other failure, returns an empty table. There is no timeout option, so the command's
        /// default applies.
        /// </summary>
        public static DataTable GetTable(string sql, List<SqlParameter> param, bool isStoredProcedure = false, string connstring = "")
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);

            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                cmd.Parameters.AddRange(param.ToArray());
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                return ds.Tables[0];
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
        }

        /// <summary>
        /// Parameterized text query that returns an empty table on any failure.
        /// </summary>
        public static DataTable GetTable(string sql, List<SqlParameter> param, string connstring = "")
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                return ds.Tables[0];
            }
            catch (SqlException)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
            catch (Exception)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                return new DataTable();
            }
        }

        /// <summary>
        /// Parameterized query with the rethrow choice. The parameterized GetEntityFromDataTable
        /// calls this overload.
        /// </summary>
        public static DataTable GetTable(string sql, List<SqlParameter> param, string connstring, bool throwException)
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                conn.Close();
                return ds.Tables[0];
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwException) throw e;
                return new DataTable();
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                if (throwException) throw e;
                return new DataTable();
            }
        }



        /// <summary>
        /// Runs a query inside the caller's transaction. On success the connection is left open, as
        /// Fill found it.
        /// </summary>
        public static DataTable GetTable(string sql, List<SqlParameter> param, SqlTransaction trans, bool isStoredProcedure = false)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans);
                if (isStoredProcedure)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                cmd.Parameters.AddRange(param.ToArray());
                SqlDataAdapter adp = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adp.Fill(ds);
                return ds.Tables[0];
            }
            catch (Exception)
            {
                // Closing here ends the caller's transaction, because SqlClient rolls back pending
                // work when its connection closes. A later SqlTransCommit on the same transaction
                // then throws.
                trans.Connection.Close();
                return new DataTable();
            }
        }
        #endregion
        #endregion

        #region Dataset相关
        /// <summary>
        /// The connection is still open when this returns because the reader needs it. Closing the
        /// reader closes the connection too.
        /// </summary>
        public static SqlDataReader GetDataReader(string sql, string connstring = "")
        {
            // A failure before the reader exists closes the connection and rethrows, so the error
            // path leaves nothing open.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                throw e;
            }
        }

        /// <summary>
        /// Parameterized reader. Unlike the other parameterized methods, it accepts a null param
        /// list and simply adds no parameters. Any failure before the reader exists closes the
        /// connection and rethrows.
        /// </summary>
        public static SqlDataReader GetDataReader(string sql, List<SqlParameter> param, string connstring = "")
        {
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (param != null)
                {
                    cmd.Parameters.AddRange(param.ToArray());
                }
                conn.Open();
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                throw e;
            }
        }
        #endregion

        #region ExecuteScalar

        /// <summary>
        /// 执行单sql
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static object GetScalar(string sql, string connstring = "")
        {
            // Returns the first column of the first row. The result is null when the query yields
            // no rows and DBNull.Value when that cell is NULL. Any failure is rethrown after the
            // connection is closed.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                object obj = cmd.ExecuteScalar();
                conn.Close();
                return obj;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                throw e;
            }
        }

        /// <summary>
        /// 执行带参数的单sql
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static object GetScalar(string sql, List<SqlParameter> param, string connstring = "")
        {
            // Parameterized scalar query. Every failure, including a null param list, is rethrown
            // after the connection is closed.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                object obj = cmd.ExecuteScalar();
                conn.Close();
                return obj;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                throw e;
            }
        }

        /// <summary>
        /// 执行单sql
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static object GetScalar(string sql, string connstring = "", bool throwExcption = false)
        {
            // Scalar variant in which a failure returns null unless throwExcption is set. A null
            // result can mean either no rows or a swallowed error, while a NULL cell comes back as
            // DBNull.Value.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                object obj = cmd.ExecuteScalar();
                conn.Close();
                return obj;
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwExcption) throw e;
                return null;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwExcption) throw e;
                return null;
            }
        }

        /// <summary>
        /// 执行带参数的单sql
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="throwExcption"></param>
        /// <returns></returns>
        public static object GetScalar(string sql, List<SqlParameter> param, string connstring = "", bool throwExcption = false)
        {
            // Parameterized counterpart of the scalar variant above, with the same null-on-failure
            // choice.
            SqlConnection conn = string.IsNullOrEmpty(connstring) ? GetConn() : GetConn(connstring);
            try
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(param.ToArray());
                conn.Open();
                object obj = cmd.ExecuteScalar();
                conn.Close();
                return obj;
            }
            catch (SqlException e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwExcption) throw e;
                return null;
            }
            catch (Exception e)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                if (throwExcption) throw e;
                return null;
            }
        }

        /// <summary>
        /// 执行单sql
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static object GetScalar(string sql, List<SqlParameter> param, SqlTransaction trans)
        {
            // Scalar query inside the caller's transaction. On failure it closes the transaction's
            // connection, which rolls back the pending work. It then returns null, the same value
            // a query with no rows gives.
            try
            {
                SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans);
                cmd.Parameters.AddRange(param.ToArray());
                object obj = cmd.ExecuteScalar();
                return obj;
            }
            catch (Exception)
            {
                trans.Connection.Close();
                return null;
            }
        }
        #endregion

        #region 获取数据库实例
        /// <summary>
        /// 获取该连接字符串下的数据库列表
        /// </summary>
        /// <param name="ConnectionString"></param>
        /// <returns></returns>
        public static List<string> LoadCatalog(string ConnectionString)
        {
            // Lists database names from the sysdatabases view using the given connection string as
            // it stands, with no configuration fallback. System, sample and reporting databases
            // are skipped by exact, case-sensitive name comparison.
            List<string> DatabaseCollection = new List<string>();
            string commandstr = "SELECT Name FROM Master..SysDatabases ORDER BY Name";
            SqlConnection conn = new SqlConnection(ConnectionString);
            SqlCommand command = new SqlCommand(commandstr, conn);
            try
            {
                conn.Open();
                IDataReader result = command.ExecuteReader();
                while (result.Read())
                {
                    // The query selects Name, but the data reader falls back to a case-insensitive
                    // column match, so "name" still resolves.
                    string dbName = result["name"].ToString();
                    if (dbName != "master" && dbName != "Northwind" && dbName != "model" && dbName != "tempdb" && dbName != "msdb" && dbName != "pubs" && dbName != "ReportServerTempDB" && dbName != "ReportServer")
                    {
                        DatabaseCollection.Add(dbName);
                    }
                }
                result.Close();
                conn.Close();
                return DatabaseCollection;
            }
            catch (SqlException ex)
            {
                // A SqlException is rethrown once the connection is closed.
                if (conn.State != ConnectionState.Closed) conn.Close();
                throw ex;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        /// <returns></returns>
        public static bool TestConn()
        {
            // Reports whether the configured connection can be opened. A missing or malformed
            // setting and an unreachable server all give false, because the connection is built
            // inside the try.
            try
            {
                SqlConnection conn = GetConn();
                conn.Open();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Same check for an explicit connection string. An empty or null string gives false
        /// because Open fails without a data source.
        /// </summary>
        public static bool TestConn(string connstr)
        {
            try
            {
                SqlConnection conn = GetConn(connstr);
                conn.Open();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// 获取服务器上面的数据库服务列表
        /// </summary>
        /// <returns></returns>
        public static List<string> GetDBServices()
        {
            // Scans the local machine's Windows services for SQL Server engine instances. The
            // default-instance service MSSQLSERVER is reported with a fixed label. Named
            // instances, whose services are named MSSQL$NAME, are reported by the part after the
            // dollar sign.
            List<string> services = new List<string>();
            try
            {
                string computerName = Dns.GetHostName();
                ServiceController[] sc = ServiceController.GetServices();
                foreach (ServiceController scTemp in sc)
                {
                    if (scTemp.ServiceName.ToLower() == "mssqlserver")
                    {
                        // Replacing the whole host name with the label yields just the label, so
                        // the host name itself never appears in the list.
                        services.Add(computerName.Replace(computerName, "(默认实例名)").Replace("\\", ""));
                    }
                    else if (scTemp.ServiceName.ToLower().IndexOf("mssql$") != -1)
                    {
                        // For example, a service named MSSQL$SQLEXPRESS adds SQLEXPRESS. The match
                        // ignores case because the name is lowered first, but the substring keeps
                        // the original casing.
                        services.Add(scTemp.ServiceName.Substring(scTemp.ServiceName.IndexOf("$") + 1));
                    }
                }
                return services;
            }
            catch (Exception)
            {
                // If enumerating services fails, the names gathered so far are returned instead of
                // an error.
                return services;
            }

        }

        /// <summary>
        /// 获取数据库列表
        /// </summary>
        /// <returns></returns>
        public static List<string> GetMSDBList(string connString = "")
        {
            // Lists online user databases by querying sys.databases first and falling back to the
            // sysdatabases view when that query raises a SqlException. If both fail, whatever list
            // was built is returned.
            List<string> databaseList = new List<string>();
            string commandstr = "select name from sys.databases where state_desc='ONLINE'";
            SqlConnection conn = string.IsNullOrEmpty(connString) ? GetConn() : GetConn(connString);
            SqlCommand command = new SqlCommand(commandstr, conn);
            try
            {
                conn.Open();
                IDataReader result = command.ExecuteReader();
                while (result.Read())
                {
                    string dbName = result["name"].ToString();
                    // Besides the system and sample names, this filter drops names starting with
                    // ReportServer$ and one further database by exact name.
                    if (dbName != "master" && dbName != "Northwind" && dbName != "model" && dbName != "tempdb" && dbName != "msdb" && dbName != "pubs" && dbName != "ReportServerTempDB" && dbName != "ReportServer" && !dbName.StartsWith("ReportServer$") && dbName != "IndustryTradeSystem")
                    {
                        databaseList.Add(dbName);
                    }
                }
                result.Close();
                conn.Close();
            }
            catch (SqlException)
            {
                // The fallback reads every row of the older view with no online check. It also
                // does not exclude the extra database name that the first filter drops.
                commandstr = "SELECT * FROM Master..SysDatabases";
                command = new SqlCommand(commandstr, conn);
                try
                {
                    // The connection may still be open if the first query failed after Open, so it
                    // is opened only when not already open.
                    if (conn.State != ConnectionState.Open) conn.Open();

                    IDataReader iresult = command.ExecuteReader();
                    while (iresult.Read())
                    {
                        string dbName = iresult["name"].ToString();
                        if (dbName != "master" && dbName != "Northwind" && dbName != "model" && dbName != "tempdb" && dbName != "msdb" && dbName != "pubs" && dbName != "ReportServerTempDB" && dbName != "ReportServer" && !dbName.StartsWith("ReportServer$"))
                        {
                            databaseList.Add(dbName);
                        }
                    }
                    iresult.Close();
                    conn.Close();
                }
                catch (SqlException)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }

            return databaseList;
        }


        /// <summary>
        /// 获取数据库大小(M)
        /// </summary>
        /// <param name="db_name"></param>
        /// <returns></returns>
        public static double GetDBSize(string db_name, string connString = "", bool ishaslog = true)
        {
            // Estimates a database's size in megabytes from sysfiles, where size counts 8 KB
            // pages. With ishaslog, one data file in group 1 and one log file in group 0 are added
            // together; otherwise only the data file counts. Any failure returns 0.
            SqlConnection conn = string.IsNullOrEmpty(connString) ? GetConn() : GetConn(connString);
            try
            {
                // Doubling each closing bracket keeps the name inside the [..] delimiters as one
                // identifier. For example, a]b becomes a]]b and is quoted as [a]]b]. A null name
                // becomes empty.
                string safeName = (db_name ?? "").Replace("]", "]]");
                string strSql = "";
                // Worked example: a data file of 1280 pages gives 1280 * 8192 / 1024 / 1024 = 10
                // MB. A log of 128 pages adds 1 MB, so 11 is returned. The outer select only
                // supplies a row for TOP 1, and its name filter matters only in that no matching
                // row yields no result.
                if (ishaslog)
                    strSql = "select ((select top 1 (convert(float,(select top 1 size from [" + safeName + "].[dbo].[sysfiles] where groupid=1)) * (8192.0/1024.0)/1024) as size from [" + safeName + "].[dbo].[sysfiles] where name not like '%_Log')+(select top 1 (convert(float,(select top 1 size from [" + safeName + "].[dbo].[sysfiles] where groupid=0)) * (8192.0/1024.0)/1024) as size from [" + safeName + "].[dbo].[sysfiles] where name not like '%_Log')) as size";
                else
                    strSql = "select top 1(convert(float, (select top 1 size from[" + safeName + "].[dbo].[sysfiles] where groupid = 1)) * (8192.0 / 1024.0) / 1024) as size from[" + safeName + "].[dbo].[sysfiles] where name not like '%_Log'";
                SqlCommand command = new SqlCommand(strSql, conn);
                conn.Open();
                object iresult = command.ExecuteScalar();
                double size = Convert.ToDouble(iresult);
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
        /// Reports whether a user table with the given name exists in the connection's current
        /// database. Any failure gives false, so false can also mean the query could not run.
        /// </summary>
        public static bool ExitsTable(string tableName, string connString = "")
        {
            SqlConnection conn = string.IsNullOrEmpty(connString) ? GetConn() : GetConn(connString);
            try
            {
                // QUOTENAME brackets the whole value as a single name, so pass a bare table name.
                // For example, "Orders" resolves as [Orders], while "dbo.Orders" becomes
                // [dbo.Orders] and is not found. The IsUserTable check excludes views and system
                // tables.
                string strSql = "select count(*) from dbo.sysobjects where id = object_id(QUOTENAME(@tableName)) and OBJECTPROPERTY(id, N'IsUserTable') = 1";
                SqlCommand command = new SqlCommand(strSql, conn);
                // A null name is sent as an empty string. QUOTENAME gives [], object_id returns
                // NULL, and the count of 0 makes the result false.
                command.Parameters.AddWithValue("@tableName", tableName ?? "");
                conn.Open();
                double result = Convert.ToDouble(command.ExecuteScalar());
                conn.Close();

                if (result > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {

                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                return false;
            }
        }

        /// <summary>
        /// 获取指定类型的实体集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="connString"></param>
        /// <returns></returns>
        public static List<T> GetEntityFromDataTable<T>(string sql, string connString = "", bool throwExcption = false) where T : class
        {
            // Maps each row of a query onto a new T by matching writable public property names to
            // column names. T needs a public parameterless constructor. Without one, Activator
            // throws on the first row, and the method either rethrows or returns the empty list,
            // depending on throwExcption.
            List<T> tResult = new List<T>();
            try
            {
                Type type = typeof(T);
                // The flag is passed on to GetTable. With it unset, a failed query arrives as an
                // empty table and the method returns an empty list.
                DataTable dt = GetTable(sql, connString, throwExcption);
                foreach (DataRow dr in dt.Rows)
                {
                    object obj = Activator.CreateInstance(type);
                    PropertyInfo[] ps = type.GetProperties();
                    foreach (PropertyInfo p in ps)
                    {
                        if (p.CanWrite)
                        {
                            try
                            {
                                // Each property is set on its own. A missing column, a type
                                // mismatch, or a DBNull value for a property not typed object
                                // throws; the exception is swallowed and that property keeps its
                                // default while the rest still fill. Column lookup falls back to
                                // case-insensitive matching.
                                p.SetValue(obj, dr[p.Name], null);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    if (obj != null) tResult.Add(obj as T);
                }

                return tResult;
            }
            catch (SqlException e)
            {
                if (throwExcption) throw e;
                return tResult;
            }
            catch (Exception e)
            {
                if (throwExcption) throw e;
                return tResult;
            }
        }

        /// <summary>
        /// 获取指定类型的实体集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="throwExcption"></param>
        /// <returns></returns>
        public static List<T> GetEntityFromDataTable<T>(string sql, List<SqlParameter> param, string connString = "", bool throwExcption = false) where T : class
        {
            // Parameterized counterpart with the same row-to-property mapping over GetTable with a
            // parameter list. A null list makes that query fail, giving an empty list or an
            // exception as throwExcption chooses.
            List<T> tResult = new List<T>();
            try
            {
                Type type = typeof(T);
                DataTable dt = GetTable(sql, param, connString, throwExcption);
                foreach (DataRow dr in dt.Rows)
                {
                    object obj = Activator.CreateInstance(type);
                    PropertyInfo[] ps = type.GetProperties();
                    foreach (PropertyInfo p in ps)
                    {
                        if (p.CanWrite)
                        {
                            try
                            {
                                p.SetValue(obj, dr[p.Name], null);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    if (obj != null) tResult.Add(obj as T);
                }

                return tResult;
            }
            catch (SqlException e)
            {
                if (throwExcption) throw e;
                return tResult;
            }
            catch (Exception e)
            {
                if (throwExcption) throw e;
                return tResult;
            }
        }



        #endregion
    }
}
