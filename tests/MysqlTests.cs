/*
 * Exercises DBOperate against a MySQL-compatible server whose base connection string is read from
 * DBLIB_MYSQL. Tests that need tables first create a database with a random name through the
 * static strDBType and strConnect settings. They then append Database=name to that same string, so
 * the string must end with a semicolon. The tests cover the # quote placeholder, the return codes
 * of testConnectDB and CreateDatabase, and running a script file into a new database.
 */
using System;
using System.Data;
using System.IO;
using DatabaseLib;
using Xunit;

namespace DatabaseLib.Tests
{
    /// <summary>
    /// Runs against the MariaDB server that test.sh starts; its connection string comes in DBLIB_MYSQL.
    /// </summary>
    public class MysqlTests
    {
        private static string ServerConn()
        {
            string strConn = Environment.GetEnvironmentVariable("DBLIB_MYSQL");
            // Fails the test with a message instead of passing null on to DBOperate.
            Assert.False(string.IsNullOrEmpty(strConn), "DBLIB_MYSQL is not set: run the tests through test.sh");
            return strConn;
        }

        private static string NewDatabase()
        {
            string strDBName = "dblib_" + Guid.NewGuid().ToString("N");
            DBOperate.strDBType = "mysql";
            DBOperate.strConnect = ServerConn();
            // Runs on the server-level string, before any Database key is added, and the test
            // expects 1 for CREATE DATABASE.
            Assert.Equal(1, DBOperate.ExcuteNonQuery("CREATE DATABASE " + strDBName));
            DBOperate.strConnect = ServerConn() + "Database=" + strDBName + ";";
            return strDBName;
        }

        [Fact]
        public void ExcuteNonQuery_AndExcuteQuery_WithQuotePlaceholder()
        {
            NewDatabase();
            DBOperate.ExcuteNonQuery("CREATE TABLE t(id INT, path VARCHAR(100))");
            // Each # becomes a quote, and the backslashes reach the stored value unchanged, as the
            // read below checks.
            Assert.Equal(1, DBOperate.ExcuteNonQuery(@"INSERT INTO t VALUES(1, #C:\data\new#)"));

            DataTable dt = DBOperate.ExcuteQuery("SELECT path FROM t WHERE path LIKE #C:%#").Tables[0];
            Assert.Equal(@"C:\data\new", dt.Rows[0]["path"]);
        }

        [Fact]
        public void TestConnectDB_ZeroForServer_MinusOneForWrongPassword()
        {
            Assert.Equal(0, DBOperate.testConnectDB("mysql", ServerConn()));
            // Only works if DBLIB_MYSQL contains Pwd=dblib_pw; otherwise Replace leaves the string
            // as is and the second call still uses the right password.
            Assert.Equal(-1, DBOperate.testConnectDB("mysql", ServerConn().Replace("Pwd=dblib_pw", "Pwd=wrong")));
        }

        [Fact]
        public void CreateDatabase_RunsScriptInNewDatabase_AndMinusTwoWhenItExists()
        {
            string strDBName = "dblib_" + Guid.NewGuid().ToString("N");
            string strScript = Path.GetTempFileName();
            File.WriteAllText(strScript, "CREATE TABLE t(id INT, name VARCHAR(20));\nINSERT INTO t VALUES(1, 'a'), (2, 'b');\n");
            File.SetAttributes(strScript, FileAttributes.ReadOnly);

            Assert.Equal(0, DBOperate.CreateDatabase("mysql", ServerConn(), strDBName, strScript));
            DBOperate.strDBType = "mysql";
            DataSet ds = DBOperate.ExcuteQuery("SELECT name FROM t ORDER BY id", ServerConn() + "Database=" + strDBName + ";");
            Assert.Equal("b", ds.Tables[0].Rows[1]["name"]);

            // A second run with the same name is expected to give -2 because the database already
            // exists.
            Assert.Equal(-2, DBOperate.CreateDatabase("mysql", ServerConn(), strDBName, strScript));
        }
    }
}
