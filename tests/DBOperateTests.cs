/*
 * Checks that with strDBType set to "Sqlite" and any connection string, ExcuteNonQuery gives -1
 * and ExcuteQuery gives a DataSet without tables.
 */
using DatabaseLib;
using Xunit;

namespace DatabaseLib.Tests
{
    public class DBOperateTests
    {
        [Fact]
        public void UnknownDBType_ReturnsDefaults()
        {
            DBOperate.strDBType = "Sqlite";
            DBOperate.strConnect = "Data Source=unused.db";
            Assert.Equal(-1, DBOperate.ExcuteNonQuery("CREATE TABLE t(id INTEGER)"));
            Assert.Empty(DBOperate.ExcuteQuery("SELECT 1").Tables);
        }
    }
}
