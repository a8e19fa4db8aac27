/*
 * Runs SQL against Access or other OLE DB sources in two ways. ConnectDB stores one open
 * connection in AccessConnEx, which ExcuteNonQueryEx and ExcuteQueryEx reuse until CloseDB.
 * ExcuteNonQuery, ExcuteQuery, UpdateImage and UpdateMutiImage open and close their own connection
 * on each call. All non-query methods except UpdateImage split the text on ';', run the pieces in
 * order and return the last piece's affected-row count. Errors are written through
 * FileLog.ErrWrite and reported as -1 for commands, and for queries as null or a possibly empty
 * DataSet.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using System.Linq;
using System.Data;
using System.Data.OleDb;

namespace DatabaseLib
{
    public static class DBOperateAccess
    {
        /// <summary>
        /// Shared by every Ex call and read by DBOperate.ConnectDB; null means no connection is
        /// open.
        /// </summary>
        public static OleDbConnection AccessConnEx;   //访问数据库链接
        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="strConnect">数据库连接串</param>
        public static void ConnectDB(string strConnect)
        {
            // The new connection replaces the shared one once it is open, and the earlier one is
            // closed then.
            OleDbConnection conOleDb = new OleDbConnection(strConnect);
            conOleDb.Open();
            // Open runs before the old connection is closed, so a failed open throws and leaves
            // the earlier shared connection in place.
            CloseDB();
            AccessConnEx = conOleDb;
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public static void CloseDB()
        {
            // The null guard lets CloseDB run any number of times and lets ConnectDB call it
            // before any connection exists.
            if (null == AccessConnEx) return;
            AccessConnEx.Close();
            AccessConnEx = null;
        }

        /// <summary>
        /// 执行非查询操作，例如修改，插入和删除
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int ExcuteNonQueryEx(string strSql)
        {
            int iRes = -1;

            if (string.IsNullOrEmpty(strSql)) return iRes;
            // The shared connection is never opened here, so ConnectDB must have been called
            // first.
            if (null == AccessConnEx)
            {
                FileLog.ErrWrite("数据库没有连接，请先调用ConnectDB函数");
                return iRes;
            }
            
            try
            {                
                OleDbCommand oledbCmd = new OleDbCommand();
                oledbCmd.Connection = AccessConnEx;
                // A statement containing ';' is split and run one piece at a time on one command.
                // The result is the affected-row count of the last piece, or -1 when a piece fails.
                // A ';' inside a string literal also splits.
                if (strSql.Contains(';'))
                {
                    string[] strSqlArray = strSql.Split(';');
                    for (int i = 0; i < strSqlArray.Length; i++)
                    {
                        // Only exactly empty pieces are skipped: "A;B;" splits into "A", "B" and
                        // an empty tail, so two statements run.
                        if (string.IsNullOrEmpty(strSqlArray[i])) continue;
                        oledbCmd.CommandText = strSqlArray[i];
                        iRes = oledbCmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    oledbCmd.CommandText = strSql;
                    iRes = oledbCmd.ExecuteNonQuery();
                }
                oledbCmd.Dispose();
            }
            catch (Exception ex)
            {
                // No transaction is begun, so pieces that ran before the failure are not undone
                // here.
                iRes = -1;
                FileLog.ErrWrite(ex.Message);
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
            if (string.IsNullOrEmpty(strSql)) return null;
            if (null == AccessConnEx)
            {
                FileLog.ErrWrite("数据库没有连接，请先调用ConnectDB函数");
                return null;
            }
            
            DataSet ds = new DataSet();
            try
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter();
                adapter.SelectCommand = new OleDbCommand(strSql, AccessConnEx);
                adapter.Fill(ds);
                adapter.Dispose();
            }
            catch (Exception ex)
            {
                // Nothing is rethrown; the DataSet is returned with whatever Fill added before the
                // error, often nothing.
                FileLog.ErrWrite(ex.Message);
            }
            

            return ds;
        }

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
            
            OleDbConnection conOleDb = null;
            OleDbCommand cmd = null;

            try
            {
                // Each call opens its own connection from strConnect and closes it in finally, so
                // AccessConnEx is never touched.
                conOleDb = new OleDbConnection(strConnect);
                conOleDb.Open();
                cmd = new OleDbCommand();
                cmd.Connection = conOleDb;               
                if (strSql.Contains(';'))
                {
                    string[] strSqlArray = strSql.Split(';');
                    for (int i = 0; i < strSqlArray.Length; i++)
                    {
                        if (string.IsNullOrEmpty(strSqlArray[i])) continue;
                        cmd.CommandText = strSqlArray[i];
                        iRes = cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    cmd.CommandText = strSql;
                    iRes = cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                iRes = -1;
                // The failing SQL text is appended directly after the message in the log.
                FileLog.ErrWrite(ex.Message + strSql);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != conOleDb)
                {
                    conOleDb.Close();
                }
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
            // Returns null only for empty arguments; after a failed open or query, the empty or
            // partly filled DataSet is returned.
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql)) return null;
            DataSet ds = new DataSet();

            OleDbConnection conOleDb = null;
            OleDbDataAdapter adapter = null;
            try
            {
                conOleDb = new OleDbConnection(strConnect);
                conOleDb.Open();
                adapter = new OleDbDataAdapter();
                adapter.SelectCommand = new OleDbCommand(strSql, conOleDb);
                adapter.Fill(ds);

            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message + strSql);
            } 
            finally
            {
                if (null != adapter)
                {
                    adapter.Dispose();
                }
                if (null != conOleDb)
                {
                    conOleDb.Close();
                }
            }
            return ds;
        }

        /// <summary>
        /// 执行修改一个image
        /// </summary>
        /// <param name="strConnect">数据库连接串</param>
        /// <param name="strSql">SQL修改语句</param>
        /// <param name="byImageArray">一个图片的字节流</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int UpdateImage(string strConnect, string strSql, byte[] byImageArray)
        {
            int iRes = -1;
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == byImageArray) return iRes;
            
            OleDbConnection conOleDb = null;
            OleDbCommand cmd = null;

            try
            {
                conOleDb = new OleDbConnection(strConnect);
                conOleDb.Open();
                cmd = new OleDbCommand();
                cmd.Connection = conOleDb;
                cmd.CommandText = strSql;
                // OLE DB binds parameters by position, not by name, so this one binary value fills
                // the first '?' placeholder in strSql.
                OleDbParameter para = new OleDbParameter("@image", OleDbType.Binary);
                cmd.Parameters.Add(para).Value = byImageArray;
                iRes = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // iRes keeps its starting -1 when anything throws.
                FileLog.ErrWrite(ex.Message + strSql);
            }
            finally
            {
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != conOleDb)
                {
                    conOleDb.Close();
                }
            }

            return iRes;
        }

        /// <summary>
        /// 执行修改多个image
        /// </summary>
        /// <param name="strConnect">数据库连接串</param>
        /// <param name="strSql">SQL修改语句</param>
        /// <param name="lsImageArray">多个图片的字节流列表</param>
        /// <returns>受影响的行数, -1: 失败</returns>
        public static int UpdateMutiImage(string strConnect, string strSql, List<byte[]> lsImageArray)
        {
            int iRes = -1;
            // Unlike DBOperate.UpdateMutiImage, this method also refuses an empty list.
            if (string.IsNullOrEmpty(strConnect) || string.IsNullOrEmpty(strSql) || null == lsImageArray || 0 == lsImageArray.Count) return iRes;
            
            OleDbConnection conOleDb = null;
            OleDbCommand cmd = null;

            try
            {
                conOleDb = new OleDbConnection(strConnect);
                conOleDb.Open();
                if (strSql.Contains(';'))
                {
                    string[] strSqlArray = strSql.Split(';');
                    for (int i = 0; i < strSqlArray.Length; i++)
                    {
                        if (string.IsNullOrEmpty(strSqlArray[i])) continue;
                        // Each piece gets a fresh command, so the previous piece's image parameter
                        // is not carried over.
                        if (null != cmd) cmd.Dispose();
                        cmd = new OleDbCommand();
                        cmd.Connection = conOleDb;
                        cmd.CommandText = strSqlArray[i];
                        OleDbParameter para = new OleDbParameter("@image", OleDbType.Binary);
                        // Images are matched to pieces by split index, and skipped empty pieces
                        // still count. "A;;B" gives A image 0 and B image 2, so the list needs
                        // three entries. A shorter list throws an index error, which the catch
                        // turns into -1.
                        cmd.Parameters.Add(para).Value = lsImageArray[i];
                        iRes = cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    cmd = new OleDbCommand();
                    cmd.Connection = conOleDb;
                    cmd.CommandText = strSql;
                    OleDbParameter para = new OleDbParameter("@image", OleDbType.Binary);
                    // Without ';' only the first image is used, and further entries are ignored.
                    cmd.Parameters.Add(para).Value = lsImageArray[0];
                    iRes = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                iRes = -1;
                FileLog.ErrWrite(ex.Message + strSql);
            }
            finally
            {
                // The loop disposes each earlier command; the last one is disposed here.
                if (null != cmd)
                {
                    cmd.Dispose();
                }
                if (null != conOleDb)
                {
                    conOleDb.Close();
                }
            }

            return iRes;
        }

    }
}
