/*
 * Routes SQL work to an Access, SQLite, MySQL or SQL Server helper, chosen by the string in
 * strDBType, after rewriting '#' markers in a way that differs per engine. strDBType and
 * strConnect are shared static state that callers set before most calls; CreateDatabase and
 * testConnectDB instead take the type and connection string as arguments. There are two styles of
 * call. ExcuteNonQuery, ExcuteQuery and the image methods open a connection for each call. The Ex
 * methods run on a connection kept open between ConnectDB and CloseDB, and isConnEx records
 * whether one was made. Failures mostly come back as -1, null or an empty DataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace DatabaseLib
{
    public static class DBOperate
    {
        /// <summary>
        /// Compared case-sensitively with the labels in each switch; a value that no case names,
        /// such as "MySQL", leaves the methods at their default of -1 or an empty DataSet.
        /// </summary>
        public static string strDBType;
        /// <summary>
        /// Default connection string for the per-call methods; ExcuteQuery can replace it for one
        /// call through strConn.
        /// </summary>
        public static string strConnect;
        /// <summary>
        /// 执行非查询操作，例如修改，插入和删除
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int ExcuteNonQuery(string strSql)
        {
            // Stays -1 when strDBType matches no case, so an unknown type reads as failure.
            int iRes = -1;
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) )
            {
                return iRes;
            }
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    // Access takes a doubled "##" as a null value, so "VALUES(1, ##)" becomes
                    // "VALUES(1, null)"; a single '#' is left as written.
                    if (strSql.Contains("##"))
                    {
                        strSql = strSql.Replace("##", "null");
                    }
                    iRes = DBOperateAccess.ExcuteNonQuery(strConnect, strSql);
                    break;
                case "sqlite":
                    iRes = DBOperateSqlite.ExcuteNonQuery(strConnect, strSql);
                    break;
                case "mysql":
                    // For MySQL every '#' becomes a single quote, and then each backslash is
                    // doubled so MySQL reads it literally: #C:\a# becomes 'C:\\a'.
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    if (strSql.Contains("\\"))
                    {
                        strSql = strSql.Replace("\\", "\\\\");
                    }
                    iRes = DBOperateMysql.ExcuteNonQuery(strConnect, strSql);
                    break;
                case "sqlserver":
                    if (strSql.Contains('#'))
                    {
                        // The pattern matches each single-quoted literal, so Split returns the
                        // text between literals; each piece that is neither empty nor a lone comma
                        // has its '#' turned into quotes and is put back by text match. Example:
                        // UPDATE t SET a=#x# WHERE b='a#b' splits into "UPDATE t SET a=#x# WHERE
                        // b=" and an empty tail, giving UPDATE t SET a='x' WHERE b='a#b', so the
                        // '#' inside the existing literal is kept.
                        Regex regex = new Regex("'[^']*'");
                        if (regex.IsMatch(strSql))
                        {
                            String[] strPieces = regex.Split(strSql);
                            string strReplace = strSql;
                            for (int i = 0; i < strPieces.Count(); i++)
                            {
                                if (strPieces[i] != "" && strPieces[i].Trim() != ",") strReplace = strReplace.Replace(strPieces[i], strPieces[i].Replace('#', '\''));
                            }
                            strSql = strReplace;
                        }
                        else
                        {
                            // With no quoted literal present, every '#' is taken as a quote
                            // marker.
                            strSql = strSql.Replace('#', '\'');
                        }
                    }
                    iRes = DBOperateSQLServer.ExcuteNonQuery(strConnect, strSql);
                    break;
            }
            return iRes;
        }

        /// <summary>
        /// 执行查询操作，并返回数据集
        /// </summary>
        /// <param name="strSql">SQL查询语句</param>
        /// <param name="strConn">数据库连接串</param>
        /// <returns>DataSet: 返回位置集</returns>
        public static DataSet ExcuteQuery(string strSql, string strConn = "")
        {
            // strConnect is not checked here because strConn may supply the connection; if both
            // are empty, the helper gets an empty string, and the Access, MySQL and SQLite helpers
            // return null for it.
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strSql))
            {
                return null;
            }
            string strTemp = strConnect;
            if (!string.IsNullOrEmpty(strConn))
            {
                strTemp = strConn;
            }
            // Returned unchanged, and so empty, when strDBType matches no case.
            DataSet dsRes = new DataSet();
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    dsRes = DBOperateAccess.ExcuteQuery(strTemp, strSql);
                    break;
                case "sqlite":
                    dsRes = DBOperateSqlite.ExcuteQuery(strTemp, strSql);
                    break;
                case "mysql":
                    // Unlike the non-query path, backslashes are not doubled here.
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    dsRes = DBOperateMysql.ExcuteQuery(strTemp, strSql);
                    break;
                case "sqlserver":
                // Only queries accept these upper-case and English variants of the SQL Server
                // label; every other method in this class takes only "sqlserver".
                case "SQLSERVER":
                case "SqlserverEnglish":
                case "SQLSERVERENGLISH":
                    if (strSql.Contains('#'))
                    {
                        // Every '#' becomes a quote here, including any inside quoted literals,
                        // because only the non-query path splits around literals.
                        strSql = strSql.Replace('#', '\'');
                    }
                    dsRes = DBOperateSQLServer.ExcuteQuery(strTemp, strSql);
                    break;
            }
            return dsRes;
        }
        

        /// <summary>
        /// 数据库恢复
        /// </summary>
        /// <param name="strConnInfo">数据库连接串信息</param>
        /// <param name="strCmd">数据库kernel的命令</param>
        /// <param name="strDBName">数据库名</param>
        /// <returns>0: 操作成功, -1: 失败</returns>
        public static int DBRestore(string strConnInfo, string strCmd, string strDBName)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strCmd))
            {
                return iRes;
            }
            // Only "sqlserver" reaches a helper; every other type returns -1. strDBName is passed
            // on without an emptiness check.
            switch (strDBType)
            {
                case "mysql":
                    break;
                case "sqlserver":
                    iRes = DBOperateSQLServer.DBRestore(strConnInfo, strCmd, strDBName);
                    break;
            }
            return iRes;
        }

        /// <summary>
        /// 创建数据库并执行sql脚本
        /// </summary>
        /// <param name="strType">数据库类型， 如： mysql/sqlserver</param>
        /// <param name="strConnInfo">数据库连接串信息</param>
        /// <param name="strDBName">数据库名</param>
        /// <param name="strScriptPath">sql脚本路径</param>
        /// <returns>0: 操作成功, -1: 失败</returns>
        public static int CreateDatabase(string strType, string strConnInfo, string strDBName, string strScriptPath)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strType) || string.IsNullOrEmpty(strConnInfo) || string.IsNullOrEmpty(strScriptPath))
            {
                return iRes;
            }
            // The type comes from strType, not strDBType, so a database can be created before the
            // shared fields are set.
            switch (strType)
            {
                case "mysql":
                    iRes = DBOperateMysql.CreateDatabase(strConnInfo, strDBName, strScriptPath);
                    break;
                case "sqlserver":
                    iRes = DBOperateSQLServer.CreateDatabase(strConnInfo, strDBName, strScriptPath);
                    break;
            }

            return iRes;
        }

        /// <summary>
        /// 执行sql脚本
        /// </summary>
        /// <param name="strScriptPath">sql脚本路径</param>
        /// <returns>0: 操作成功, -1: 失败</returns>
        public static int DllDatabaseScript(string strScriptPath)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strScriptPath))
            {
                return iRes;
            }

            // Once strDBType is non-empty, the script goes to the SQL Server helper whatever
            // engine strDBType names.
            iRes = DBOperateSQLServer.DllDatabaseScript(strConnect, strScriptPath);

            return iRes;
        }

        /// <summary>
        /// 测试连接数据库
        /// </summary>
        /// <param name="strType">数据库类型：mysql/sqlserver</param>
        /// <param name="strConnInfo">数据库连接串信息</param>
        /// <returns>0: 连接数据库成功, -1: 失败</returns>
        public static int testConnectDB(string strType, string strConnInfo)
        {
            // Success here is 0, unlike the row counts of the other methods; an unknown type stays
            // -1.
            int iRes = -1;
            if (string.IsNullOrEmpty(strType) || string.IsNullOrEmpty(strConnInfo))
            {
                return iRes;
            }
            switch (strType)
            {
                case "mysql":
                    iRes = DBOperateMysql.testConnectDB(strConnInfo);
                    break;
                case "sqlserver":
                    iRes = DBOperateSQLServer.testConnectDB(strConnInfo);
                    break;
            }

            return iRes;
        }

        /// <summary>
        /// 修改一个image
        /// </summary>
        /// <param name="strSql">数据库sql语句</param>
        /// <param name="byImageArray">图片数组字节流</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int UpdateImage(string strSql, byte[] byImageArray)
        {
            int iRes = -1;
            // An empty byte array passes this check; only null is refused.
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == byImageArray)
            {
                return iRes;
            }
            // Only Access and SQL Server take images, and other types return -1; Access receives
            // strSql without any '#' rewriting.
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    iRes = DBOperateAccess.UpdateImage(strConnect, strSql, byImageArray);
                    break;
                case "sqlserver":
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    iRes = DBOperateSQLServer.UpdateImage(strConnect, strSql, byImageArray);
                    break;
            }
            return iRes;
            
        }

        /// <summary>
        /// 修改多个image
        /// </summary>
        /// <param name="strSql">数据库sql语句</param>
        /// <param name="lsImageArray">图片数组字节流列表，每个元素一个图片</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int UpdateMutiImage(string strSql, List<byte[]> lsImageArray)
        {
            int iRes = -1;
            // An empty list passes here; the Access helper itself refuses a zero count.
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == lsImageArray)
            {
                return iRes;
            }
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    iRes = DBOperateAccess.UpdateMutiImage(strConnect, strSql, lsImageArray);
                    break;
                case "sqlserver":
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    iRes = DBOperateSQLServer.UpdateMutiImage(strConnect, strSql, lsImageArray);
                    break;
            }
            return iRes;
        }

        /// <summary>
        /// 获取excel中的工作表
        /// </summary>
        /// <param name="strConnect">excel连接串</param>
        /// <returns>工作表信息</returns>
        public static DataTable GetExcelSheetNames(string strConnect)
        {
            // Returned empty when opening or reading the schema throws, since the catch block
            // discards the exception.
            DataTable dtRes = new DataTable();
            OleDbConnection excelConnection = null;
            try
            {
                // The parameter hides the static field of the same name, so the shared connection
                // string plays no part here.
                excelConnection = new OleDbConnection(strConnect);
                excelConnection.Open();
                // The restriction array filters by table type only and leaves catalog, schema and
                // name open, so each row describes one table the provider exposes, named in its
                // TABLE_NAME column.
                dtRes = excelConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }); 
            }
            catch { }
            finally
            {
                if (excelConnection != null)
                {
                    excelConnection.Close();
                }
            }
            return dtRes;
        }

        /// <summary>
        /// 读excel文件中的信息
        /// </summary>
        /// <param name="strSql">SQL查询语句</param>
        /// <param name="strConn">excel连接串</param>
        /// <returns>DataSet: 查询结果</returns>
        public static DataSet ReadExcelInfo(string strSql, string strConn)
        {
            if (string.IsNullOrEmpty(strConn) || string.IsNullOrEmpty(strSql))
            {
                return null;
            }
            // Excel is read through the same OLE DB path as Access, using strConn directly with no
            // '#' rewriting; strDBType plays no part.
            return DBOperateAccess.ExcuteQuery(strConn, strSql);
        }

        /// <summary>
        /// Set only when a shared connection exists after ConnectDB, and cleared only by CloseDB
        /// for access or sqlserver.
        /// </summary>
        public static bool isConnEx = false;   //标记是否已经连接了数据库，如果连接了，isConnEx = true;
        /// <summary>
        /// 连接数据库
        /// </summary>
        public static int ConnectDB()
        {
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strConnect))
            {
                return -1;
            }
            // Only access and sqlserver keep a shared connection; other types skip the switch but
            // still return 1.
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    // Neither this method nor the Access helper catches, so a failed open throws
                    // out of here and isConnEx keeps its earlier value.
                    DBOperateAccess.ConnectDB(strConnect);
                    if (DBOperateAccess.AccessConnEx != null)
                    {
                        isConnEx = true;
                    }
                    break;
                case "sqlserver":
                    DBOperateSQLServer.ConnectDB(strConnect);
                    if (DBOperateSQLServer.SQLServerConnEx != null)
                    {
                        isConnEx = true;
                    }
                    break;
            }
            // 1 means success here, unlike the 0 that testConnectDB returns.
            return 1;
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public static int CloseDB()
        {
            if (string.IsNullOrEmpty(strDBType))
            {
                return -1;
            }
            // For other types nothing is closed and isConnEx is left as it was, though 1 is still
            // returned.
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    DBOperateAccess.CloseDB();
                    isConnEx = false;
                    break;
                case "sqlserver":
                    DBOperateSQLServer.CloseDB();
                    isConnEx = false;
                    break;
            }
            return 1;
        }

        /// <summary>
        /// 执行非查询操作，例如修改，插入和删除
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int ExcuteNonQueryEx(string strSql)
        {
            int iRes = -1;
            // strConnect is not checked because the statement runs on the connection ConnectDB
            // left open; without one, the Access helper logs an error and returns -1.
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strSql))
            {
                return iRes;
            }
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    if (strSql.Contains("##"))
                    {
                        strSql = strSql.Replace("##", "null");
                    }
                    iRes = DBOperateAccess.ExcuteNonQueryEx(strSql);
                    break;
                case "sqlserver":
                    // SQL Server gets the plain '#' to quote rewrite here, without the
                    // literal-preserving split used by ExcuteNonQuery.
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    iRes = DBOperateSQLServer.ExcuteNonQueryEx(strSql);
                    break;
            }
            return iRes;
        }

        /// <summary>
        /// 执行查询操作，并返回数据集
        /// </summary>
        /// <param name="strSql">SQL查询语句</param>
        /// <returns>DataSet: 返回位置集</returns>
        public static DataSet ExcuteQueryEx(string strSql)
        {
            if (string.IsNullOrEmpty(strDBType) || string.IsNullOrEmpty(strSql))
            {
                return null;
            }
            // Stays empty for types other than access and sqlserver.
            DataSet dsRes = new DataSet();
            switch (strDBType)
            {
                case "access":
                case "AccessEnglish":
                    dsRes = DBOperateAccess.ExcuteQueryEx(strSql);
                    break;
                case "sqlserver":
                    if (strSql.Contains('#'))
                    {
                        strSql = strSql.Replace('#', '\'');
                    }
                    dsRes = DBOperateSQLServer.ExcuteQueryEx(strSql);
                    break;
            }
            return dsRes;
        }
    }
}
