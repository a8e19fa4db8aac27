/*
 * Runs SQLite statements and queries through System.Data.SQLite, opening and disposing a
 * connection on each call. ExcuteNonQuery returns the affected-row count or -1. ExcuteQuery
 * returns a DataSet, or null for empty arguments. Errors are logged through FileLog.ErrWrite
 * rather than thrown.
 */
using System;
using System.Data;
using System.Data.SQLite;
using CommonLib;

namespace DatabaseLib
{
    public class DBOperateSqlite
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
                using SQLiteConnection conSqlite = new SQLiteConnection(strConnect);
                // The using declarations dispose the connection and command at the end of the try
                // block, also when the statement throws.
                conSqlite.Open();
                using SQLiteCommand cmd = new SQLiteCommand(strSql, conSqlite);
                iRes = cmd.ExecuteNonQuery();
                conSqlite.Close();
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
                using SQLiteConnection conSqlite = new SQLiteConnection(strConnect);
                conSqlite.Open();
                using SQLiteDataAdapter adapter = new SQLiteDataAdapter();
                adapter.SelectCommand = new SQLiteCommand(strSql, conSqlite);
                adapter.Fill(ds);
                conSqlite.Close();
            }
            catch (Exception ex)
            {
                FileLog.ErrWrite(ex.Message);
            }
             
            // After a failed open or query, the returned DataSet is empty or partly filled rather
            // than null.
            return ds;
        }

    }
}
