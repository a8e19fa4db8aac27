/*
 * Runs MySQL statements and queries through MySql.Data, opening a new connection for each call,
 * and can also create a database and load a script into it. ExcuteNonQuery returns the
 * affected-row count and ExcuteQuery the filled DataSet. testConnectDB reports whether a
 * connection opens, and CreateDatabase reports through a staged error code how far it got. Errors
 * are logged through FileLog.ErrWrite instead of being thrown.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using CommonLib;

namespace DatabaseLib
{
    public class DBOperateMysql
    {
        /// <summary>
        /// 执行非查询操作，例如修改，插入和删除
        /// </summary>
        /// <param name="strConnect">数据库连接串</param>
        /// <param name="strSql">SQL语句</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int ExcuteNonQuery(string strConnect, string strSql)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql)) return iRes;
            
            try
            {
                using MySqlConnection conMysql = new MySqlConnection(strConnect);
                conMysql.Open();
                using MySqlCommand cmd = new MySqlCommand(strSql, conMysql);
                iRes = cmd.ExecuteNonQuery();
                conMysql.Close();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            
            return iRes;
        }

        /// <summary>
        /// 执行查询操作，并返回数据集
        /// </summary>
        /// <param name="strConnect">数据库连接串</param>
        /// <param name="strSql">SQL查询语句</param>
        /// <returns>DataSet: 返回位置集</returns>
        public static DataSet ExcuteQuery(string strConnect, string strSql)
        {
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql)) return null;
            DataSet ds = new DataSet();
            try
            {
                using MySqlConnection conMysql = new MySqlConnection(strConnect);
                conMysql.Open();
                using MySqlDataAdapter adapter = new MySqlDataAdapter(strSql, conMysql);
                // On an exception the DataSet comes back empty or partly filled; null is returned
                // only for empty arguments.
                adapter.Fill(ds);
                conMysql.Close();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            
            return ds;
        }

        /// <summary>
        /// 测试连接数据库
        /// </summary>
        /// <param name="strConnInfo">数据库连接串信息</param>
        /// <returns>0: 连接数据库成功, -1: 失败</returns>
        public static int testConnectDB(string strConnInfo)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strConnInfo))
            {
                return iRes;
            }
            try
            {
                MySqlConnection conMysql = new MySqlConnection(strConnInfo);
                conMysql.Open();
                // 0 means the connection opened; a failed Open leaves -1 and logs the error.
                iRes = 0;
                conMysql.Close();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }

            return iRes;
        }

        /// <summary>
        /// 创建数据库并执行sql脚本
        /// </summary>
        /// <param name="strConnInfo">数据库连接串</param>
        /// <param name="strDBName">数据库名</param>
        /// <param name="strScriptPath">sql脚本路径</param>
        /// <returns>0: 操作成功, -1: 失败</returns>
        public static int CreateDatabase(string strConnInfo, string strDBName, string strScriptPath)
        {
            // iRes records the stage reached: -1 if the connection fails to open, -2 if CREATE
            // DATABASE fails, -3 if reading or running the script fails, and 0 on success.
            int iRes = -1;
            if (string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strScriptPath))
            {
                return iRes;
            }

            MySqlConnection conn = new MySqlConnection(strConnInfo);
            // The name goes inside backquotes with each backquote doubled, so my`db becomes CREATE
            // DATABASE `my``db`.
            string strScriptInfo = "CREATE DATABASE `" + (strDBName ?? "").Replace("`", "``") + "`";
            MySqlCommand mySqlCmd = new MySqlCommand(strScriptInfo, conn);
            try
            {
                conn.Open();
                iRes = -2;
                mySqlCmd.ExecuteNonQuery();
                mySqlCmd.Dispose();

                iRes = -3;
                //读取脚本
                using (FileStream fsSql = new FileStream(strScriptPath, FileMode.Open, FileAccess.Read))
                {
                    // Encoding.Default is the system ANSI code page, so the script must be saved
                    // in that encoding. The file is opened for reading only.
                    StreamReader srSql = new StreamReader(fsSql, Encoding.Default);
                    string strLine = srSql.ReadToEnd();

                    // The connection is switched to the new database, so the script's objects
                    // are created there.
                    conn.ChangeDatabase(strDBName);
                    MySqlScript mySqlScriptCmd = new MySqlScript(conn);
                    // MySqlScript splits the text at each ';' delimiter and runs the statements in
                    // order; the count Execute returns is replaced by 0 just after.
                    mySqlScriptCmd.Query = strLine;
                    mySqlScriptCmd.Delimiter = ";";
                    iRes = mySqlScriptCmd.Execute();
                }

                iRes = 0;
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
            finally
            {
                // At -2 the CREATE command threw before its own Dispose, so it is disposed here;
                // the connection is closed and disposed on every path.
                if (iRes == -2)
                {
                    mySqlCmd.Dispose();
                }
                conn.Close();
                conn.Dispose();
            }
            
            return iRes;
        }

    }
}
