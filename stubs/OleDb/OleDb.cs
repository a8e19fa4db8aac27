// Stand-in for System.Data.OleDb and the Access and Excel providers, for systems other than Windows,
// where System.Data.OleDb does not work. Only the members DatabaseLib calls. It hands the SQL to
// SQLite: an Access database is a SQLite file, and an Excel workbook is read with ExcelDataReader
// into an in-memory SQLite database, one table a sheet.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Binary = 128
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    /// <summary>
    /// 连接：Access数据库文件或Excel工作簿
    /// </summary>
    public class OleDbConnection
    {
        private readonly string m_strConnect;
        internal SQLiteConnection Sqlite;

        public OleDbConnection(string strConnect)
        {
            m_strConnect = strConnect;
        }

        public void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = m_strConnect };
            object objPath, objProps;
            builder.TryGetValue("Data Source", out objPath);
            string strPath = Convert.ToString(objPath);
            // As with the providers, the file must exist; an empty file is an empty database.
            if (!File.Exists(strPath))
            {
                // This stub throws FileNotFoundException; the OLE DB providers report a missing
                // file as an OleDbException with this message.
                throw new FileNotFoundException("Could not find file '" + strPath + "'.", strPath);
            }
            if (builder.TryGetValue("Extended Properties", out objProps) && Convert.ToString(objProps).IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Sqlite = new SQLiteConnection("Data Source=:memory:");
                Sqlite.Open();
                LoadWorkbook(strPath);
            }
            else
            {
                Sqlite = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = strPath, FailIfMissing = true }.ToString());
                Sqlite.Open();
            }
        }

        public void Close()
        {
            if (Sqlite != null)
            {
                Sqlite.Close();
                Sqlite = null;
            }
        }

        /// <summary>
        /// 表（Excel为工作表）的列表：TABLE_NAME, TABLE_TYPE
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable dt = new DataTable();
            // Schema and restrictions are ignored, only these two columns come back, and every
            // table is typed TABLE. The OLE DB providers apply the restrictions array and return
            // more columns, such as TABLE_CATALOG and TABLE_SCHEMA.
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter("SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' ORDER BY name", Sqlite))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// 每个工作表一张表, 名为"工作表名$", 第一行为列名
        /// </summary>
        private void LoadWorkbook(string strPath)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (FileStream fs = File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(fs))
            {
                do
                {
                    string strTable = Quote(reader.Name + "$");
                    SQLiteCommand cmdInsert = null;
                    while (reader.Read())
                    {
                        // Here the first row always becomes the column names. The Excel provider
                        // reads HDR from Extended Properties, and with HDR=No it names the columns
                        // F1, F2 and so on.
                        if (cmdInsert == null)
                        {
                            List<string> lsColumns = new List<string>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string strColumn = Convert.ToString(reader.GetValue(i));
                                lsColumns.Add(Quote(string.IsNullOrEmpty(strColumn) ? "F" + (i + 1) : strColumn));
                            }
                            using (SQLiteCommand cmdCreate = new SQLiteCommand("CREATE TABLE " + strTable + "(" + string.Join(", ", lsColumns) + ")", Sqlite))
                            {
                                cmdCreate.ExecuteNonQuery();
                            }
                            cmdInsert = new SQLiteCommand("INSERT INTO " + strTable + " VALUES(" + string.Join(", ", lsColumns.Select(s => "?")) + ")", Sqlite);
                            continue;
                        }
                        cmdInsert.Parameters.Clear();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            cmdInsert.Parameters.Add(new SQLiteParameter { Value = reader.GetValue(i) ?? DBNull.Value });
                        }
                        cmdInsert.ExecuteNonQuery();
                    }
                    if (cmdInsert != null)
                    {
                        cmdInsert.Dispose();
                    }
                } while (reader.NextResult());
            }
        }

        private static string Quote(string strName)
        {
            return "\"" + strName.Replace("\"", "\"\"") + "\"";
        }
    }

    public class OleDbParameter
    {
        public string ParameterName { get; set; }
        public OleDbType OleDbType { get; set; }
        public object Value { get; set; }

        public OleDbParameter(string strName, OleDbType type)
        {
            ParameterName = strName;
            OleDbType = type;
        }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> Items = new List<OleDbParameter>();

        public OleDbParameter Add(OleDbParameter para)
        {
            Items.Add(para);
            return para;
        }
    }

    /// <summary>
    /// 命令：参数按位置绑定到'?'占位符, 与OLE DB相同
    /// </summary>
    public class OleDbCommand : IDisposable
    {
        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand()
        {
        }

        public OleDbCommand(string strSql, OleDbConnection conn)
        {
            CommandText = strSql;
            Connection = conn;
        }

        public int ExecuteNonQuery()
        {
            using (SQLiteCommand cmd = ToSqlite())
            {
                return cmd.ExecuteNonQuery();
            }
        }

        internal SQLiteCommand ToSqlite()
        {
            SQLiteCommand cmd = new SQLiteCommand(CommandText, Connection.Sqlite);
            foreach (OleDbParameter para in Parameters.Items)
            {
                // OleDbType is dropped here, so SQLite picks the storage type from the value,
                // where OLE DB sends the declared type.
                cmd.Parameters.Add(new SQLiteParameter { Value = para.Value });
            }
            return cmd;
        }

        public void Dispose()
        {
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet ds)
        {
            using (SQLiteCommand cmd = SelectCommand.ToSqlite())
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
            {
                return adapter.Fill(ds);
            }
        }

        public void Dispose()
        {
        }
    }
}
