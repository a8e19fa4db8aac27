/*
 * Runs DBOperate against SQLite files with fresh names in the temp folder. The tests check the row
 * counts from ExcuteNonQuery, the typed rows from ExcuteQuery and the strConn override. They also
 * check that a failing statement returns -1, writes the error to the log file and leaves no file
 * handle open.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using CommonLib;
using DatabaseLib;
using Xunit;

// DBOperate's settings are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseLib.Tests
{
    public class SqliteTests
    {
        private static string NewDatabase()
        {
            // Only a path is chosen here, and this helper does not create the file itself.
            string strFile = Path.Combine(Path.GetTempPath(), "dblib_" + Guid.NewGuid().ToString("N") + ".db");
            DBOperate.strDBType = "sqlite";
            DBOperate.strConnect = "Data Source=" + strFile;
            return strFile;
        }

        /// <summary>
        /// How many of this process's open file handles point at strFile (Linux /proc).
        /// </summary>
        private static int OpenHandles(string strFile)
        {
            // Each entry in /proc/self/fd is a link to an open file, so counting links whose
            // target equals strFile gives its handle count. This only works on Linux and needs the
            // exact same path string.
            return Directory.GetFiles("/proc/self/fd").Count(strFd => new FileInfo(strFd).LinkTarget == strFile);
        }

        [Fact]
        public void ExcuteNonQuery_ReturnsRowCounts()
        {
            NewDatabase();
            // CREATE TABLE changes no rows, so 0 is expected.
            Assert.Equal(0, DBOperate.ExcuteNonQuery("CREATE TABLE t(id INTEGER, name TEXT)"));
            Assert.Equal(2, DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(1, 'a'), (2, 'b')"));
            Assert.Equal(1, DBOperate.ExcuteNonQuery("UPDATE t SET name = 'c' WHERE id = 2"));
            Assert.Equal(2, DBOperate.ExcuteNonQuery("DELETE FROM t"));
        }

        [Fact]
        public void ExcuteQuery_ReturnsRows_AndStrConnOverrides()
        {
            string strFile = NewDatabase();
            DBOperate.ExcuteNonQuery("CREATE TABLE t(id INTEGER, name TEXT)");
            DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(1, 'a'), (2, 'b')");

            DataTable dt = DBOperate.ExcuteQuery("SELECT id, name FROM t ORDER BY id").Tables[0];
            Assert.Equal(2, dt.Rows.Count);
            // SQLite INTEGER values come back as long.
            Assert.Equal(2L, dt.Rows[1]["id"]);
            Assert.Equal("b", dt.Rows[1]["name"]);

            // The shared string points at another, empty database; strConn reads the first one.
            NewDatabase();
            Assert.Empty(DBOperate.ExcuteQuery("SELECT id FROM t").Tables);
            Assert.Equal(2, DBOperate.ExcuteQuery("SELECT id FROM t", "Data Source=" + strFile).Tables[0].Rows.Count);
        }

        [Fact]
        public void BadSql_ReturnsMinusOne_LogsError_AndClosesFile()
        {
            string strFile = NewDatabase();
            Assert.Equal(-1, DBOperate.ExcuteNonQuery("INSERT INTO no_such_table_sqlite VALUES(1)"));
            // The error log sits next to the test binaries under the name FileLog.strErrFileName.
            string strLog = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileLog.strErrFileName));
            Assert.Contains("no_such_table_sqlite", strLog);
            Assert.Empty(DBOperate.ExcuteQuery("SELECT * FROM no_such_table_sqlite").Tables);
            // Zero handles shows that the connection was closed on both failure paths.
            Assert.Equal(0, OpenHandles(strFile));
        }
    }
}
