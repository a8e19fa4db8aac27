/*
 * Runs a round trip through DBOperate: it points the static type and connection string at a new
 * SQLite file in the temp folder, creates and fills a person table, then prints each queried row.
 */
using System;
using System.Data;
using System.IO;
using DatabaseLib;

namespace DatabaseLibExample
{
    /// <summary>
    /// 示例：用DBOperate在新建的SQLite文件中建表、插入两行并查询
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            string strFile = Path.Combine(Path.GetTempPath(), "dblib_example.db");
            // File.Delete does not throw when the file is absent. Deleting first lets a second run
            // succeed, since CREATE TABLE would otherwise fail on the existing table.
            File.Delete(strFile);
            DBOperate.strDBType = "sqlite";
            DBOperate.strConnect = "Data Source=" + strFile;

            DBOperate.ExcuteNonQuery("CREATE TABLE person(id INTEGER, name TEXT)");
            DBOperate.ExcuteNonQuery("INSERT INTO person VALUES(1, 'Alice'), (2, 'Bob')");

            DataSet ds = DBOperate.ExcuteQuery("SELECT id, name FROM person ORDER BY id");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                Console.WriteLine(dr["id"] + " " + dr["name"]);
            }
        }
    }
}
