/*
 * Tests DBOperate's Access and Excel paths over OLE DB connection strings. Access tests create an
 * empty .accdb file, point the static settings at it and build table t. They then check the ##
 * token for NULL, statements split on semicolons, byte-array updates through ? parameters, and the
 * connection held between ConnectDB and CloseDB. Excel tests read book.xlsx from the test output
 * folder, so that workbook must be copied there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DatabaseLib;
using Xunit;

namespace DatabaseLib.Tests
{
    /// <summary>
    /// Access and Excel through the OLE DB stand-in in stubs/OleDb.
    /// </summary>
    public class OleDbTests
    {
        private static string ExcelConn(string strPath)
        {
            // HDR=YES makes the first worksheet row the column names, which is why the query below
            // can filter on dept and select name.
            return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + strPath + ";Extended Properties=\"Excel 12.0 Xml;HDR=YES\"";
        }

        /// <summary>
        /// A new, empty Access database with table t(id, name, photo); DBOperate points at it.
        /// </summary>
        private static void NewDatabase(string strDBType)
        {
            string strFile = Path.Combine(Path.GetTempPath(), "dblib_" + Guid.NewGuid().ToString("N") + ".accdb");
            // Only an empty file is created here, and DBOperate is then expected to run CREATE
            // TABLE on it and report 0.
            File.Create(strFile).Dispose();
            DBOperate.strDBType = strDBType;
            DBOperate.strConnect = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + strFile;
            Assert.Equal(0, DBOperate.ExcuteNonQuery("CREATE TABLE t(id INTEGER, name TEXT, photo BLOB)"));
        }

        [Fact]
        public void Access_ExcuteNonQuery_NullTokenAndSplit_ExcuteQuery()
        {
            NewDatabase("access");
            // Each ## becomes NULL, as the read of name below confirms.
            Assert.Equal(1, DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(1, ##, ##)"));
            // Two statements in one call give 1, the count of a single insert and not the sum 2.
            Assert.Equal(1, DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(2, 'b', ##);INSERT INTO t VALUES(3, 'c', ##);"));

            DataTable dt = DBOperate.ExcuteQuery("SELECT id, name FROM t ORDER BY id").Tables[0];
            Assert.Equal(3, dt.Rows.Count);
            Assert.Equal(DBNull.Value, dt.Rows[0]["name"]);
            Assert.Equal("c", dt.Rows[2]["name"]);
            // A later piece failing gives -1, not the earlier piece's count.
            Assert.Equal(-1, DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(4, 'd', ##);INSERT INTO no_such_table VALUES(1)"));
        }

        [Fact]
        public void Access_UpdateImage_AndUpdateMutiImage()
        {
            NewDatabase("access");
            DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(1, 'a', ##);INSERT INTO t VALUES(2, 'b', ##);INSERT INTO t VALUES(3, 'c', ##)");
            byte[] byImage = { 0, 1, 2, 255 };
            List<byte[]> lsImages = new List<byte[]> { new byte[] { 7 }, new byte[] { 8, 9 } };
            Assert.Equal(1, DBOperate.UpdateImage("UPDATE t SET photo = ? WHERE id = 1", byImage));
            // Each ? takes the next list entry in order: the first image goes to id 2 and the
            // second to id 3.
            Assert.Equal(1, DBOperate.UpdateMutiImage("UPDATE t SET photo = ? WHERE id = 2;UPDATE t SET photo = ? WHERE id = 3", lsImages));

            DataTable dt = DBOperate.ExcuteQuery("SELECT photo FROM t ORDER BY id").Tables[0];
            Assert.Equal(byImage, (byte[])dt.Rows[0]["photo"]);
            Assert.Equal(lsImages[0], (byte[])dt.Rows[1]["photo"]);
            Assert.Equal(lsImages[1], (byte[])dt.Rows[2]["photo"]);
            // The second piece names a missing table, so the whole call reports -1.
            Assert.Equal(-1, DBOperate.UpdateMutiImage("UPDATE t SET photo = ? WHERE id = 1;UPDATE no_such_table SET photo = ?", lsImages));
        }

        [Fact]
        public void AccessEnglish_ConnectDB_ExCalls_CloseDB()
        {
            NewDatabase("AccessEnglish");
            // Opens the connection that the Ex methods reuse, and isConnEx shows whether it is
            // open.
            DBOperate.ConnectDB();
            Assert.True(DBOperate.isConnEx);
            Assert.Equal(1, DBOperate.ExcuteNonQueryEx("INSERT INTO t VALUES(1, 'a', ##);INSERT INTO t VALUES(2, ##, ##)"));
            Assert.Equal(DBNull.Value, DBOperate.ExcuteQueryEx("SELECT name FROM t WHERE id = 2").Tables[0].Rows[0]["name"]);
            Assert.Equal(-1, DBOperate.ExcuteNonQueryEx("DELETE FROM t WHERE id = 1;DELETE FROM no_such_table"));
            DBOperate.CloseDB();
            Assert.False(DBOperate.isConnEx);
            // After CloseDB the Ex methods do not reconnect: the non-query gives -1 and the query
            // gives null.
            Assert.Equal(-1, DBOperate.ExcuteNonQueryEx("DELETE FROM t"));
            Assert.Null(DBOperate.ExcuteQueryEx("SELECT name FROM t"));
        }

        [Fact]
        public void Excel_SheetNames_AndReadWithWhere()
        {
            string strConn = ExcelConn(Path.Combine(AppContext.BaseDirectory, "book.xlsx"));
            DataTable dtSheets = DBOperate.GetExcelSheetNames(strConn);
            // Sheet names carry a trailing $, and the test expects Depts$ before Staff$.
            Assert.Equal(new[] { "Depts$", "Staff$" }, new[] { dtSheets.Rows[0]["TABLE_NAME"], dtSheets.Rows[1]["TABLE_NAME"] });

            DataTable dt = DBOperate.ReadExcelInfo("SELECT name FROM [Staff$] WHERE dept = 'R&D' ORDER BY id", strConn).Tables[0];
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("Carol", dt.Rows[1]["name"]);
        }

        [Fact]
        public void Excel_MissingWorkbook_GivesEmptyResults()
        {
            string strConn = ExcelConn(Path.Combine(AppContext.BaseDirectory, "missing.xlsx"));
            // A workbook that does not exist yields an empty table and an empty DataSet, with no
            // exception reaching the caller.
            Assert.Equal(0, DBOperate.GetExcelSheetNames(strConn).Rows.Count);
            Assert.Empty(DBOperate.ReadExcelInfo("SELECT * FROM [Staff$]", strConn).Tables);
        }
    }
}
