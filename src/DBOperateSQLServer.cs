/*
 * Static helpers that run SQL Server statements through ADO.NET in two styles. The methods ending
 * in "Ex" share one connection, which ConnectDB opens and keeps in SQLServerConnEx until CloseDB.
 * The other methods open a connection from the given string on each call and close it in their
 * finally block. Except in ConnectDB, exceptions are caught and written with FileLog.ErrWrite, and
 * callers learn the outcome from return codes, null, or an empty DataSet. The script methods read
 * a file, split it into batches at GO lines and run them in order on one connection, while
 * DBRestore first ends other sessions on a database before running the caller's command.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace DatabaseLib
{
    /// <summary>
    /// 对sqlserver进行数据库操作
    /// </summary>
    public static class DBOperateSQLServer
    {
        /// <summary>
        /// Shared connection for ExcuteNonQueryEx and ExcuteQueryEx. It is null until ConnectDB
        /// succeeds and again after CloseDB, and as a static field it is a single connection for
        /// the whole process.
        /// </summary>
        public static SqlConnection SQLServerConnEx;

        public static void ConnectDB(string strConnect)
        {
            // The new connection replaces the shared one once it is open, and the earlier one is
            // closed then.
            SqlConnection connection = new SqlConnection(strConnect);
            // An exception from Open is not caught here and reaches the caller, and the previous
            // shared connection stays in use.
            connection.Open();
            CloseDB();
            SQLServerConnEx = connection;
        }

        /// <summary>
        /// With no connection open this does nothing. Afterwards the Ex methods log an error and
        /// return until ConnectDB is called again.
        /// </summary>
        public static void CloseDB()
        {
            if (null != SQLServerConnEx)
            {
                SQLServerConnEx.Close();
                SQLServerConnEx = null;
            }
        }

        /// <summary>
        /// 执行DML和DDL语句，如：insert、delect、update、create table等
        /// </summary>
        /// <param name="strSql">需要执行的SQL语句</param>
        /// <returns>返回执行该条语句后受影响的行数.成功返回受影响的行数，失败返回-1</returns>
        public static int ExcuteNonQueryEx(string strSql)
        {
            // -1 is returned for empty SQL, a missing connection or an exception; the mapping
            // below keeps a successful statement from returning -1.
            int iRetCount = -1;

            if (string.IsNullOrEmpty(strSql))
                return iRetCount;

            if (SQLServerConnEx == null)
            {
                FileLog.ErrWrite("数据库没有连接，请先调用ConnectDB函数");
                return iRetCount;
            }
            SqlCommand cmd = null;
            try
            {
                cmd = new SqlCommand();
                cmd.CommandText = strSql;
                cmd.Connection = SQLServerConnEx;
                // The 15-second timeout is set only in the two non-query methods; the query
                // methods keep the default timeout.
                cmd.CommandTimeout = 15;
                iRetCount = cmd.ExecuteNonQuery();

                // ExecuteNonQuery reports -1 when no row count applies, for example for CREATE
                // TABLE or under SET NOCOUNT ON, so 0 is returned instead to keep -1 meaning
                // failure.
                if (-1 == iRetCount)
                {
                    iRetCount = 0;
                }
            }
            catch (Exception ex)
            {
                // The SQL text and the error message are written as two separate log entries.
                FileLog.ErrWrite(strSql);
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
            }
            return iRetCount;
        }

        /// <summary>
        /// 执行一个查询，返回查询结果集
        /// </summary>
        /// <param name="strSql">需要执行的SQL语句</param>
        /// <returns>返回一个DataSet，表示一个数据集合。失败返回NULL</returns>
        public static DataSet ExcuteQueryEx(string strSql)
        {
            if (string.IsNullOrEmpty(strSql))
                return null;
            if (SQLServerConnEx == null)
            {
                FileLog.ErrWrite("数据库没有连接，请先调用ConnectDB函数");
                return null;
            }
            // The DataSet is created before the try, so a failing Fill returns it empty or partly
            // filled; null comes only from the two checks above.
            DataSet ds = new DataSet();
            SqlCommand cmd = null;
            SqlDataAdapter sda = null;
            try
            {
                cmd = new SqlCommand();
                cmd.CommandText = strSql;
                cmd.Connection = SQLServerConnEx;

                sda = new SqlDataAdapter(cmd);
                // Fill leaves an already open connection open, so the shared connection is still
                // usable by later calls.
                sda.Fill(ds);
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message + strSql);
            }
            finally
            {
                // Disposing the command and adapter does not close SQLServerConnEx.
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != sda)
                {
                    sda.Dispose();
                }
            }
            return ds;
        }

        /// <summary>
        /// Same result codes as ExcuteNonQueryEx, but it uses its own connection; a failure to open
        /// the connection is logged as well and returns -1.
        /// </summary>
        public static int ExcuteNonQuery(string strConnect, string strSql)
        {
            int iRetCount = -1;
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql))
                return iRetCount;

            SqlConnection connection = null;
            SqlCommand cmd = null;

            try
            {
                connection = new SqlConnection(strConnect);
                connection.Open();

                cmd = new SqlCommand();
                cmd.CommandText = strSql;
                cmd.Connection = connection;
                cmd.CommandTimeout = 15;
                iRetCount = cmd.ExecuteNonQuery();

                if (-1 == iRetCount)
                {
                    iRetCount = 0;
                }
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(strSql);
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != connection)
                {
                    // Closing in finally releases the connection even when the statement throws.
                    connection.Close();
                }
            }
            return iRetCount;
        }

        /// <summary>
        /// Returns null only for an empty argument. When the connection or the query fails, it
        /// returns the empty or partly filled DataSet.
        /// </summary>
        public static DataSet ExcuteQuery(string strConnect, string strSql)
        {
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql))
                return null;

            DataSet ds = new DataSet();
            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataAdapter sda = null;
            try
            {
                connection = new SqlConnection(strConnect);
                connection.Open();
                
                cmd = new SqlCommand();
                cmd.CommandText = strSql;
                cmd.Connection = connection;

                sda = new SqlDataAdapter(cmd);
                sda.Fill(ds);
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message + strSql);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != sda)
                {
                    sda.Dispose();
                }
                if (null != connection)
                {
                    connection.Close();
                }
            }
            return ds;
        }

        /// <summary>
        /// Finds the sessions attached to strDBName, kills them, then runs strCmd on the same
        /// connection. It returns 0 once strCmd completes and -1 for empty input or any failure
        /// outside the KILL loop.
        /// </summary>
        public static int DBRestore(string strConnInfo, string strCmd, string strDBName)
        {
            int iRetValue = -1;

            if (string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strCmd) || string.IsNullOrEmpty(strDBName))
                return iRetValue;

            SqlConnection connection = null;
            SqlCommand cmdCheck = null;
            SqlDataAdapter sdaCheck = null;

            try
            {
                connection = new SqlConnection(strConnInfo);
                connection.Open();
                
                cmdCheck = new SqlCommand();
                // spid>50 leaves out the low session ids that SQL Server reserves for its own
                // processes; the database name is bound as a parameter.
                cmdCheck.CommandText = "SELECT spid FROM sysprocesses ,sysdatabases WHERE sysprocesses.dbid=sysdatabases.dbid and  spid>50 AND sysdatabases.Name=@dbName";
                cmdCheck.Parameters.AddWithValue("@dbName", strDBName);
                cmdCheck.Connection = connection;

                DataSet dsPid = new DataSet();
                sdaCheck = new SqlDataAdapter(cmdCheck);
                sdaCheck.Fill(dsPid);
                // Clearing the parameter means the KILL statements and strCmd, which reuse this
                // command object, are sent without @dbName.
                cmdCheck.Parameters.Clear();

                if ((null != dsPid) && (dsPid.Tables.Count > 0) && (dsPid.Tables[0].Rows.Count > 0))
                {
                    // This inner try wraps the whole loop, so the first failed KILL ends the loop
                    // and skips the remaining sessions, but strCmd still runs.
                    try
                    {
                        foreach (DataRow dr in dsPid.Tables[0].Rows)
                        {
                            // dr[0] is the spid read from the server, so a session 57 gives "KILL
                            // 57".
                            cmdCheck.CommandText = string.Format("KILL {0}", dr[0]);
                            cmdCheck.Connection = connection;
                            cmdCheck.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.ErrWrite("错误Sql==" + cmdCheck.CommandText);
                        FileLog.ErrWrite(ex.Message);
                    }
                }

                cmdCheck.CommandText = strCmd;
                cmdCheck.Connection = connection;
                // strCmd runs with the default command timeout of 30 seconds.
                cmdCheck.ExecuteNonQuery();
                iRetValue = 0;
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                if (null != cmdCheck)
                {
                    cmdCheck.Dispose();
                }
                if (null != sdaCheck)
                {
                    sdaCheck.Dispose();
                }
                if (null != connection)
                {
                    connection.Close();
                }
            }
            return iRetValue;
        }

        /// <summary>
        /// 导入数据库脚本
        /// </summary>
        public static int DllDatabaseScript(string strConnInfo, string strScriptPath)
        {
            // Result codes: -1 for empty input or a failure to open the connection, -3 for a
            // failure reading the file or running a batch, 0 when every batch ran. Batches run
            // before a failure are not rolled back.
            int iRetValue = -1;

            if (string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strScriptPath))
            {
                return iRetValue;
            }

            string sline = "";
            SqlConnection connection = new SqlConnection(strConnInfo);
            SqlCommand cmd = new SqlCommand();

            try
            {
                connection.Open();                
                iRetValue = -2;
                cmd.Connection = connection;

                iRetValue = -3;

                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core, so the script file must be saved in that encoding.
                using (FileStream fs = new FileStream(strScriptPath, FileMode.Open, FileAccess.Read))
                {
                    StreamReader sr = new StreamReader(fs, Encoding.Default);
                    StringBuilder sbSql = new StringBuilder();

                    // A line that is only "GO", in any case and with any spaces around it, ends a
                    // batch; "GO" is a client-side separator that the server would reject. The
                    // text after the last GO line is sent as the final batch.
                    while ((sline = sr.ReadLine() )!= null)
                    {
                        if (sline.Trim().ToUpper() != "GO")
                        {
                            sbSql.AppendLine(sline);
                        }
                        else
                        {
                            cmd.CommandText = sbSql.ToString();
                            cmd.ExecuteNonQuery();
                            // Emptying the builder after each batch stops earlier batches from
                            // being sent again with the next one.
                            sbSql.Remove(0, sbSql.Length);
                        }
                    }
                    // Trailing text made only of whitespace is not sent.
                    if (sbSql.ToString().Trim() != "")
                    {
                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                }
                iRetValue = 0;
            }
            catch (Exception ex)
            {
                // CommandText holds the batch that failed, or is empty if the failure came before
                // the first batch.
                FileLog.ErrWrite(ex.Message + "--sql---" + cmd.CommandText);
            }
            finally
            {
                cmd.Dispose();
                connection.Close();
            }
            return iRetValue;
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        public static int CreateDatabase(string strConnInfo, string strDBName, string strScriptPath)
        {
            // Result codes: -1 for empty input or a failure to open the connection, -2 if CREATE
            // DATABASE or USE fails, for example when the database already exists, -3 for a script
            // failure, 0 on success. strDBName is not in the check, so a null name throws at
            // Replace and returns -2.
            int iRetValue = -1;

            if (string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strScriptPath))
            {
                return iRetValue;
            }

            string sline = "";
            SqlConnection connection = new SqlConnection(strConnInfo);
            SqlCommand cmd = new SqlCommand();

            try
            {
                connection.Open();
                
                iRetValue = -2;
                cmd.Connection = connection;
                // The name is an identifier and can't be bound as a parameter, so it is
                // bracket-quoted with each "]" doubled: "My]DB" becomes "[My]]DB]".
                string strQuotedName = "[" + strDBName.Replace("]", "]]") + "]";
                cmd.CommandText = "CREATE DATABASE " + strQuotedName;
                cmd.ExecuteNonQuery();

                // USE changes this connection's current database, so every script batch that
                // follows runs in the new database without naming it.
                cmd.CommandText = "USE " + strQuotedName;
                cmd.ExecuteNonQuery();

                iRetValue = -3;

                using (FileStream fs = new FileStream(strScriptPath, FileMode.Open, FileAccess.Read))
                {
                    StreamReader sr = new StreamReader(fs, Encoding.Default);
                    StringBuilder sbSql = new StringBuilder();

                    // Splits batches on "GO" lines in the same way as DllDatabaseScript, and
                    // sends the text after the last GO as well.
                    while ((sline = sr.ReadLine()) != null)
                    {
                        if (sline.Trim().ToUpper() != "GO")
                        {
                            sbSql.AppendLine(sline);
                        }
                        else
                        {
                            cmd.CommandText = sbSql.ToString();
                            cmd.ExecuteNonQuery();
                            sbSql.Remove(0, sbSql.Length);
                        }
                    }
                    if (sbSql.ToString().Trim() != "")
                    {
                        cmd.CommandText = sbSql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                }
                iRetValue = 0;
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message + "--sql---" + cmd.CommandText);
            }
            finally
            {
                cmd.Dispose();
                connection.Close();
            }
            return iRetValue;
        }

        /// <summary>
        /// 测试数据库连接是否有效
        /// </summary>
        public static int testConnectDB(string strConnInfo)
        {
            // Returns 0 if a connection opens and -1 otherwise, with the error logged.
            int iRetValue = -1;
            if (string.IsNullOrEmpty(strConnInfo))
            {
                return iRetValue;
            }
            try
            {
                SqlConnection connection = new SqlConnection(strConnInfo);
                connection.Open();
                
                iRetValue = 0;
                connection.Close();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            return iRetValue;
        }

        /// <summary>
        /// 更新一张图片
        /// </summary>
        public static int UpdateImage(string strConnect, string strSql, byte[] byImageArray)
        {
            int iRetCount = -1;
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == byImageArray)
                return iRetCount;

            SqlConnection connection = null;
            SqlCommand cmd = null;
            
            try
            {
                connection = new SqlConnection(strConnect);
                connection.Open();

                cmd = new SqlCommand();
                cmd.CommandText = strSql;
                cmd.Connection = connection;
                // strSql must refer to @image. The bytes are sent as the SQL Server image type,
                // and the row count is returned without mapping -1 to 0.
                cmd.Parameters.Add("@image", SqlDbType.Image).Value = byImageArray;
                iRetCount = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != connection)
                {
                    connection.Close();
                }
            }
            return iRetCount;
        }

        /// <summary>
        /// 同时更新多张图片
        /// </summary>
        public static int UpdateMutiImage(string strConnect, string strSql, List<byte[]> lsImageArray)
        {
            int iRetCount = -1;
            // At least one image is required; an empty list returns -1 before any connection is
            // made.
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == lsImageArray || 0 == lsImageArray.Count)
                return iRetCount;

            SqlConnection connection = null;
            SqlCommand cmd = null;
            try
            {
                connection = new SqlConnection(strConnect);
                connection.Open();
                
                // With ';' in the text, each piece runs as its own command with its own @image
                // value.
                if (strSql.Contains(';'))
                {
                    // "UPDATE a ... @image;UPDATE b ... @image;" splits into three pieces, and the
                    // empty third piece is skipped. Pieces and images pair by index, empty pieces
                    // included, so the list needs an entry at the index of every non-empty piece.
                    string[] strSqlArray = strSql.Split(';');
                    for (int i = 0; i < strSqlArray.Length; i++)
                    {
                        if (string.IsNullOrEmpty(strSqlArray[i]))
                        {
                            continue;
                        }
                        cmd = new SqlCommand();
                        cmd.Connection = connection;
                        cmd.CommandText = strSqlArray[i];
                        cmd.Parameters.Add("@image", SqlDbType.Image).Value = lsImageArray[i];
                        // Only the row count of the last statement is returned. A failure partway
                        // through returns -1 and leaves the earlier statements already applied,
                        // because no transaction is used.
                        iRetCount = cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
                else
                {
                    // Without ';' only the first image is bound, and any further images in the
                    // list are not used.
                    cmd = new SqlCommand();
                    cmd.Connection = connection;
                    cmd.CommandText = strSql;
                    cmd.Parameters.Add("@image", SqlDbType.Image).Value = lsImageArray[0];
                    iRetCount = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                iRetCount = -1;
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                // cmd is the last command created; in the split branch it may already have been
                // disposed inside the loop.
                if (null != cmd) cmd.Dispose();
                if (null != connection)
                {
                    connection.Close();
                }
            }
            return iRetCount;
        }
    }
}
