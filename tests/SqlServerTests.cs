/*
 * Runs DBOperate's SQL Server path against a TDS server started in-process, one per test class,
 * which keeps each database as a name.db file in its own temporary folder. Every test creates a
 * fresh database from a script through CreateDatabase on master, then points the static settings
 * at it. The tests cover # quoting outside string literals, type names in any case, the strConn
 * override, GO batch splitting, image parameters, and the Ex methods' held connection. They also
 * check that DBRestore ends that held session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DatabaseLib;
using SqlServerStub;
using Xunit;

namespace DatabaseLib.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port, with its databases in a new folder.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        public readonly TdsServer Server;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dblib_mssql_" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            // Port 0 lets the server pick a free port, which Conn then reads back from
            // Server.Port.
            Server = TdsServer.Start(0, Folder);
        }

        public string Conn(string strDBName)
        {
            return "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=" + strDBName + ";User ID=sa;Password=stand-in;Connect Timeout=5";
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one SqlServerFixture for all tests in this class and disposes it afterwards, so
    /// the server and folder are shared.
    /// </summary>
    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture m_fixture;

        public SqlServerTests(SqlServerFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// Writes strText to a new temporary file and returns its path, for CreateDatabase and
        /// DllDatabaseScript to read.
        /// </summary>
        private static string Script(string strText)
        {
            string strPath = Path.GetTempFileName();
            File.WriteAllText(strPath, strText);
            // Only reading is needed; as root this is not enforced.
            File.SetAttributes(strPath, FileAttributes.ReadOnly);
            return strPath;
        }

        /// <summary>
        /// A new database with table t(id, name) holding rows 1 'a' and 2 'b'; DBOperate points at it.
        /// </summary>
        private string NewDatabase()
        {
            string strDBName = "db_" + Guid.NewGuid().ToString("N");
            // The GO line splits the script into two batches: the table creation and the inserts.
            string strScript = Script("CREATE TABLE t(id INT, name NVARCHAR(20))\nGO\nINSERT INTO t VALUES(1, 'a');\nINSERT INTO t VALUES(2, 'b');\n");
            Assert.Equal(0, DBOperate.CreateDatabase("sqlserver", m_fixture.Conn("master"), strDBName, strScript));
            DBOperate.strDBType = "sqlserver";
            DBOperate.strConnect = m_fixture.Conn(strDBName);
            return strDBName;
        }

        [Fact]
        public void ExcuteNonQuery_QuotesHashOutsideLiterals()
        {
            NewDatabase();
            // The bare #c# becomes 'c', while the # inside 'd#e' is left alone, and the two rows
            // give a count of 2.
            Assert.Equal(2, DBOperate.ExcuteNonQuery("INSERT INTO t VALUES(3, #c#), (4, 'd#e')"));
            DataTable dt = DBOperate.ExcuteQuery("SELECT name FROM t WHERE id > 2 ORDER BY id").Tables[0];
            Assert.Equal("c", dt.Rows[0]["name"]);
            Assert.Equal("d#e", dt.Rows[1]["name"]);
        }

        [Fact]
        public void ExcuteQuery_UpperCaseType_AndStrConnOverride()
        {
            string strDBName = NewDatabase();
            DBOperate.strDBType = "SQLSERVER";
            DataTable dt = DBOperate.ExcuteQuery("SELECT id, name, 1.5 AS r, NULL AS n FROM t ORDER BY id").Tables[0];
            Assert.Equal(2, dt.Rows.Count);
            // An INT column comes back as long and the literal 1.5 as double, so callers must cast
            // accordingly.
            Assert.Equal(typeof(long), dt.Columns["id"].DataType);
            Assert.Equal(typeof(double), dt.Columns["r"].DataType);
            Assert.Equal("b", dt.Rows[1]["name"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["n"]);

            DBOperate.strConnect = m_fixture.Conn("master");
            // With the shared string on master, where t does not exist, the query yields no
            // tables, while passing strConn reaches the test database.
            Assert.Empty(DBOperate.ExcuteQuery("SELECT id FROM t").Tables);
            Assert.Equal(2, DBOperate.ExcuteQuery("SELECT id FROM t", m_fixture.Conn(strDBName)).Tables[0].Rows.Count);
        }

        [Fact]
        public void ConnectDB_ExCalls_CloseDB()
        {
            NewDatabase();
            DBOperate.ConnectDB();
            Assert.True(DBOperate.isConnEx);
            Assert.Equal(1, DBOperate.ExcuteNonQueryEx("UPDATE t SET name = #z# WHERE id = 1"));
            Assert.Equal("z", DBOperate.ExcuteQueryEx("SELECT name FROM t WHERE id = 1").Tables[0].Rows[0]["name"]);
            DBOperate.CloseDB();
            Assert.False(DBOperate.isConnEx);
            Assert.Equal(-1, DBOperate.ExcuteNonQueryEx("DELETE FROM t"));
            Assert.Null(DBOperate.ExcuteQueryEx("SELECT name FROM t"));
        }

        [Fact]
        public void TestConnectDB_ZeroForStandIn_MinusOneWhereNothingListens()
        {
            Assert.Equal(0, DBOperate.testConnectDB("sqlserver", m_fixture.Conn("master")));
            // Starting and then stopping a second server yields a port on which nothing listens,
            // and the two-second timeout keeps the failing attempt short.
            TdsServer stopped = TdsServer.Start(0, m_fixture.Folder);
            stopped.Stop();
            Assert.Equal(-1, DBOperate.testConnectDB("sqlserver", "Data Source=127.0.0.1," + stopped.Port + ";User ID=sa;Password=x;Connect Timeout=2"));
        }

        [Fact]
        public void CreateDatabase_AndDllDatabaseScript_RunLastBatchWithoutGo()
        {
            string strDBName = NewDatabase();
            Assert.Equal(2, DBOperate.ExcuteQuery("SELECT id FROM t").Tables[0].Rows.Count);
            // The database already exists, so CreateDatabase is expected to return -2.
            Assert.Equal(-2, DBOperate.CreateDatabase("sqlserver", m_fixture.Conn("master"), strDBName, Script("SELECT 1")));

            // Lowercase go with a trailing space and an empty batch between two separators are
            // accepted, and the last batch runs even without a closing GO.
            string strScript = Script("CREATE TABLE u(id INT)\ngo \n\nGO\nINSERT INTO u VALUES(7)\n");
            Assert.Equal(0, DBOperate.DllDatabaseScript(strScript));
            Assert.Equal(7L, DBOperate.ExcuteQuery("SELECT id FROM u").Tables[0].Rows[0]["id"]);
        }

        [Fact]
        public void UpdateImage_AndUpdateMutiImage_StoreBytes()
        {
            NewDatabase();
            DBOperate.ExcuteNonQuery("CREATE TABLE img(id INT, data IMAGE)");
            // A fixed seed makes the 20000 bytes the same on every run.
            byte[] byImage = new byte[20000];
            new Random(1).NextBytes(byImage);
            Assert.Equal(1, DBOperate.UpdateImage("INSERT INTO img VALUES(1, @image)", byImage));
            List<byte[]> lsImages = new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } };
            // Each piece's @image binds the next list entry, so id 2 gets three bytes and id 3
            // gets two.
            Assert.Equal(1, DBOperate.UpdateMutiImage("INSERT INTO img VALUES(2, @image);INSERT INTO img VALUES(3, @image)", lsImages));

            DataTable dt = DBOperate.ExcuteQuery("SELECT data FROM img ORDER BY id").Tables[0];
            Assert.Equal(byImage, (byte[])dt.Rows[0]["data"]);
            Assert.Equal(lsImages[0], (byte[])dt.Rows[1]["data"]);
            Assert.Equal(lsImages[1], (byte[])dt.Rows[2]["data"]);
            // A failing second piece makes the whole call return -1.
            Assert.Equal(-1, DBOperate.UpdateMutiImage("INSERT INTO img VALUES(4, @image);INSERT INTO no_such_table VALUES(@image)", lsImages));
        }

        [Fact]
        public void DBRestore_KillsSessions_AndRestoresBackup()
        {
            string strDBName = NewDatabase();
            string strBackup = Path.GetTempFileName();
            // Copies the database file while it still holds rows 1 and 2, to serve as the backup.
            File.Copy(Path.Combine(m_fixture.Folder, strDBName + ".db"), strBackup, true);
            DBOperate.ExcuteNonQuery("DELETE FROM t");
            // Holds an Ex connection open on the database so that DBRestore has a session to end.
            DBOperate.ConnectDB();

            string strCmd = "RESTORE DATABASE [" + strDBName + "] FROM DISK = '" + strBackup + "' WITH REPLACE";
            Assert.Equal(0, DBOperate.DBRestore(m_fixture.Conn("master"), strCmd, strDBName));
            // The restore ended the held connection, so the Ex call gives -1.
            Assert.Equal(-1, DBOperate.ExcuteNonQueryEx("DELETE FROM t"));
            DBOperate.CloseDB();
            // Both rows are back after the restore, even though they were deleted before it.
            Assert.Equal(2, DBOperate.ExcuteQuery("SELECT id FROM t", m_fixture.Conn(strDBName)).Tables[0].Rows.Count);
        }
    }
}
