// Stand-in for SQL Server: one client connection. It speaks the part of TDS 7.4 that
// System.Data.SqlClient uses for DatabaseLib's calls, and runs the SQL on the session's SQLite file.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>
    /// 一个客户端会话：读TDS消息，执行SQL，写回令牌流
    /// </summary>
    internal class TdsSession
    {
        private const string strName = @"(?:\[((?:[^\]]|\]\])+)\]|([\w@#$]+))";
        private static readonly Regex s_regCreate = new Regex(@"^CREATE\s+DATABASE\s+" + strName + @"\s*;?$", RegexOptions.IgnoreCase);
        private static readonly Regex s_regUse = new Regex(@"^USE\s+" + strName + @"\s*;?$", RegexOptions.IgnoreCase);
        private static readonly Regex s_regKill = new Regex(@"^KILL\s+(\d+)\s*;?$", RegexOptions.IgnoreCase);
        private static readonly Regex s_regRestore = new Regex(@"^RESTORE\s+DATABASE\s+" + strName + @"\s+FROM\s+DISK\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] s_byCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TdsServer m_server;
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private SQLiteConnection m_conn;
        private string m_strLoginDb;
        private int m_iPacketSize = 4096;

        public readonly int Spid;
        /// <summary>
        /// 会话当前的数据库, 登录前为null
        /// </summary>
        public string Database;

        public TdsSession(TdsServer server, TcpClient client, int iSpid)
        {
            m_server = server;
            m_client = client;
            m_stream = client.GetStream();
            Spid = iSpid;
        }

        public void Run()
        {
            try
            {
                byte byType, byStatus;
                byte[] byData;
                while (ReadMessage(out byType, out byStatus, out byData))
                {
                    // A pooled connection taken again asks for a reset: back to the login's database.
                    if ((byStatus & 0x08) != 0 && Database != m_strLoginDb)
                    {
                        Open(m_strLoginDb);
                    }
                    MemoryStream ms = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(ms);
                    switch (byType)
                    {
                        case 0x12:
                            // PRELOGIN: version 16.0, encryption not supported, instance ok, no MARS.
                            bw.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                                16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
                            break;
                        case 0x10:
                            Login(byData, bw);
                            break;
                        case 0x01:
                            int iHeaders = BitConverter.ToInt32(byData, 0);
                            Execute(Encoding.Unicode.GetString(byData, iHeaders, byData.Length - iHeaders), new List<KeyValuePair<string, object>>(), bw, false);
                            break;
                        case 0x03:
                            Rpc(byData, bw);
                            break;
                        default:
                            return;
                    }
                    Send(ms.ToArray());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Kill();
            }
        }

        /// <summary>
        /// 结束会话：关闭连接和数据库文件
        /// </summary>
        public void Kill()
        {
            // The session's own thread and a KILL from another session may both end it.
            lock (m_client)
            {
                m_server.Remove(this);
                Database = null;
                m_client.Close();
                if (m_conn != null)
                {
                    m_conn.Close();
                    m_conn = null;
                }
            }
        }

        private void Open(string strDb)
        {
            if (m_conn != null)
            {
                m_conn.Close();
            }
            m_conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = m_server.DbPath(strDb), FailIfMissing = true }.ToString());
            m_conn.Open();
            Database = strDb;
        }

        private bool ReadMessage(out byte byType, out byte byStatus, out byte[] byData)
        {
            MemoryStream ms = new MemoryStream();
            byte[] byHeader = new byte[8];
            byType = 0;
            byStatus = 0;
            byData = null;
            bool bFirst = true;
            do
            {
                if (!ReadFull(byHeader))
                {
                    return false;
                }
                if (bFirst)
                {
                    byType = byHeader[0];
                    byStatus = byHeader[1];
                    bFirst = false;
                }
                byte[] byBody = new byte[((byHeader[2] << 8) | byHeader[3]) - 8];
                if (!ReadFull(byBody))
                {
                    return false;
                }
                ms.Write(byBody, 0, byBody.Length);
            } while ((byHeader[1] & 0x01) == 0);
            byData = ms.ToArray();
            return true;
        }

        private bool ReadFull(byte[] byBuffer)
        {
            int iPos = 0;
            while (iPos < byBuffer.Length)
            {
                int iRead = m_stream.Read(byBuffer, iPos, byBuffer.Length - iPos);
                if (iRead <= 0)
                {
                    return false;
                }
                iPos += iRead;
            }
            return true;
        }

        /// <summary>
        /// 把一个应答消息按包大小分成若干包发送
        /// </summary>
        private void Send(byte[] byData)
        {
            int iPos = 0;
            byte byId = 1;
            do
            {
                int iLen = Math.Min(m_iPacketSize - 8, byData.Length - iPos);
                byte[] byPacket = new byte[iLen + 8];
                byPacket[0] = 0x04;
                byPacket[1] = (byte)(iPos + iLen >= byData.Length ? 0x01 : 0x00);
                byPacket[2] = (byte)((iLen + 8) >> 8);
                byPacket[3] = (byte)(iLen + 8);
                byPacket[4] = (byte)(Spid >> 8);
                byPacket[5] = (byte)Spid;
                byPacket[6] = byId++;
                Buffer.BlockCopy(byData, iPos, byPacket, 8, iLen);
                m_stream.Write(byPacket, 0, byPacket.Length);
                iPos += iLen;
            } while (iPos < byData.Length);
        }

        private void Login(byte[] byData, BinaryWriter bw)
        {
            // The login record's user name and password are never read, so every login to an
            // existing database file succeeds; SQL Server checks them.
            int iPacketSize = BitConverter.ToInt32(byData, 8);
            string strDb = Encoding.Unicode.GetString(byData, BitConverter.ToUInt16(byData, 68), BitConverter.ToUInt16(byData, 70) * 2);
            if (strDb == "")
            {
                strDb = "master";
            }
            if (!File.Exists(m_server.DbPath(strDb)))
            {
                WriteError(bw, 4060, "Cannot open database \"" + strDb + "\" requested by the login. The login failed.");
                WriteDone(bw, 0xFD, 0x02, 0);
                return;
            }
            Open(strDb);
            m_strLoginDb = strDb;
            WriteEnvChange(bw, 1, strDb, "master");
            bw.Write((byte)0xE3);
            bw.Write((ushort)(1 + 1 + s_byCollation.Length + 1));
            bw.Write((byte)7);
            bw.Write((byte)s_byCollation.Length);
            bw.Write(s_byCollation);
            bw.Write((byte)0);
            // LOGINACK: T-SQL, TDS 7.4, program name and version 16.0.
            byte[] byProgName = Encoding.Unicode.GetBytes("SQL Server stand-in");
            bw.Write((byte)0xAD);
            bw.Write((ushort)(1 + 4 + 1 + byProgName.Length + 4));
            bw.Write((byte)1);
            bw.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            bw.Write((byte)(byProgName.Length / 2));
            bw.Write(byProgName);
            bw.Write(new byte[] { 16, 0, 0, 0 });
            WriteEnvChange(bw, 4, iPacketSize.ToString(CultureInfo.InvariantCulture), m_iPacketSize.ToString(CultureInfo.InvariantCulture));
            WriteDone(bw, 0xFD, 0x00, 0);
            m_iPacketSize = iPacketSize;
        }

        /// <summary>
        /// RPC: sp_executesql的语句、参数声明和参数值
        /// </summary>
        private void Rpc(byte[] byData, BinaryWriter bw)
        {
            int iPos = BitConverter.ToInt32(byData, 0);
            ushort iNameLen = BitConverter.ToUInt16(byData, iPos);
            // sp_executesql comes by its procedure id (0xFFFF, then the id), or by name.
            iPos += 2 + (iNameLen == 0xFFFF ? 2 : iNameLen * 2) + 2;
            List<KeyValuePair<string, object>> lsParams = new List<KeyValuePair<string, object>>();
            while (iPos < byData.Length)
            {
                string strParam = Encoding.Unicode.GetString(byData, iPos + 1, byData[iPos] * 2);
                iPos += 1 + byData[iPos] * 2 + 1;
                lsParams.Add(new KeyValuePair<string, object>(strParam, ReadValue(byData, ref iPos)));
            }
            string strSql = (string)lsParams[0].Value;
            lsParams.RemoveRange(0, Math.Min(2, lsParams.Count));
            Execute(strSql, lsParams, bw, true);
        }

        /// <summary>
        /// 参数值：NVARCHAR (AddWithValue的字符串) 和 IMAGE (SqlDbType.Image)
        /// </summary>
        private static object ReadValue(byte[] byData, ref int iPos)
        {
            byte byType = byData[iPos++];
            int iLen;
            if (byType == 0xE7 && BitConverter.ToUInt16(byData, iPos) != 0xFFFF)
            {
                // Max length (not nvarchar(max)) and collation, then a two-byte length.
                iPos += 2 + s_byCollation.Length;
                iLen = BitConverter.ToUInt16(byData, iPos);
                iPos += 2;
                return iLen == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(Slice(byData, ref iPos, iLen));
            }
            if (byType == 0x22)
            {
                // Max length, then a four-byte length.
                iLen = BitConverter.ToInt32(byData, iPos + 4);
                iPos += 8;
                return iLen < 0 ? DBNull.Value : (object)Slice(byData, ref iPos, iLen);
            }
            // Only non-max NVARCHAR and IMAGE are read. Other types, such as the INTN that
            // AddWithValue sends for an int, or chunked nvarchar(max), throw outside Execute's
            // try. That reaches Run's catch and closes the connection, whereas SQL Server accepts
            // them.
            throw new NotSupportedException("parameter type 0x" + byType.ToString("X2") + " is not supported by the stand-in");
        }

        private static byte[] Slice(byte[] byData, ref int iPos, int iLen)
        {
            byte[] byRes = new byte[iLen];
            Buffer.BlockCopy(byData, iPos, byRes, 0, iLen);
            iPos += iLen;
            return byRes;
        }

        /// <summary>
        /// 执行一批SQL：服务器自己的语句由替身处理，其余交给SQLite
        /// </summary>
        private void Execute(string strSql, List<KeyValuePair<string, object>> lsParams, BinaryWriter bw, bool bRpc)
        {
            // Inside an RPC each statement ends with DONEINPROC, and DONEPROC closes the call.
            byte byDone = (byte)(bRpc ? 0xFF : 0xFD);
            ushort iMore = (ushort)(bRpc ? 0x01 : 0x00);
            try
            {
                long lCount = RunServerStatement(strSql.Trim(), bw);
                if (lCount == -2)
                {
                    if (strSql.IndexOf("sysprocesses", StringComparison.OrdinalIgnoreCase) >= 0
                        || strSql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        FillSysTables();
                    }
                    // The text reaches SQLite unchanged, so T-SQL that SQLite lacks, such as
                    // SELECT TOP or GETDATE(), comes back as an error where SQL Server would run
                    // it.
                    using (SQLiteCommand cmd = new SQLiteCommand(strSql, m_conn))
                    {
                        foreach (KeyValuePair<string, object> kv in lsParams)
                        {
                            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                        }
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResult(reader, bw, byDone);
                                }
                            } while (reader.NextResult());
                            lCount = reader.RecordsAffected;
                        }
                    }
                }
                WriteDone(bw, byDone, (ushort)(iMore | (lCount >= 0 ? 0x10 : 0x00)), Math.Max(lCount, 0));
            }
            catch (Exception ex)
            {
                // Every failure, including the server statements' own, is sent as error 50000 with
                // severity 16. SQL Server uses its own numbers, such as 208 for an unknown table,
                // so code testing SqlException.Number sees other values here.
                WriteError(bw, 50000, ex.Message);
                WriteDone(bw, byDone, (ushort)(iMore | 0x02), 0);
            }
            if (bRpc)
            {
                bw.Write((byte)0x79);
                bw.Write(0);
                WriteDone(bw, 0xFE, 0x00, 0);
            }
        }

        /// <summary>
        /// SQLite没有的语句：CREATE DATABASE, USE, KILL, RESTORE DATABASE
        /// </summary>
        /// <returns>-1: 已执行, -2: 不是这些语句</returns>
        private long RunServerStatement(string strSql, BinaryWriter bw)
        {
            Match m;
            if (strSql == "")
            {
                return -1;
            }
            if ((m = s_regCreate.Match(strSql)).Success)
            {
                string strDb = DbName(m);
                if (File.Exists(m_server.DbPath(strDb)))
                {
                    // SQL Server raises this as error 1801, and the following ones as 911, 6106
                    // and 3101; here each arrives as 50000.
                    throw new InvalidOperationException("Database '" + strDb + "' already exists. Choose a different database name.");
                }
                File.Create(m_server.DbPath(strDb)).Dispose();
            }
            else if ((m = s_regUse.Match(strSql)).Success)
            {
                string strDb = DbName(m);
                if (!File.Exists(m_server.DbPath(strDb)))
                {
                    throw new InvalidOperationException("Database '" + strDb + "' does not exist. Make sure that the name is entered correctly.");
                }
                string strOld = Database;
                Open(strDb);
                // SQL Server also sends informational message 5701 on a database change; this stub
                // sends only the ENVCHANGE.
                WriteEnvChange(bw, 1, strDb, strOld);
            }
            else if ((m = s_regKill.Match(strSql)).Success)
            {
                // A session may find and kill itself here, while SQL Server refuses KILL on one's
                // own spid.
                TdsSession session = m_server.Sessions().Find(s => s.Spid.ToString(CultureInfo.InvariantCulture) == m.Groups[1].Value);
                if (session == null)
                {
                    throw new InvalidOperationException("Process ID " + m.Groups[1].Value + " is not an active process ID.");
                }
                session.Kill();
            }
            else if ((m = s_regRestore.Match(strSql)).Success)
            {
                string strDb = DbName(m);
                // The session running RESTORE is left out of this check. SQL Server also refuses
                // when that session is itself using the database.
                if (m_server.Sessions().Exists(s => s != this && string.Equals(s.Database, strDb, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Exclusive access could not be obtained because the database is in use.");
                }
                // The file is copied byte for byte, so the backup must itself be a SQLite file,
                // not a SQL Server backup. Any WITH options after the path are ignored, and an
                // existing database is always overwritten.
                File.Copy(m.Groups[3].Value.Replace("''", "'"), m_server.DbPath(strDb), true);
            }
            else
            {
                return -2;
            }
            return -1;
        }

        private static string DbName(Match m)
        {
            return m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Value;
        }

        /// <summary>
        /// sysprocesses和sysdatabases：每个已登录的会话及其数据库, 每个数据库文件
        /// </summary>
        private void FillSysTables()
        {
            // Only spid and dbid, and dbid and name, exist here; the SQL Server views carry many
            // more columns. These are temp tables of the session's SQLite file, so a three-part
            // name such as master.dbo.sysprocesses does not reach them.
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TEMP TABLE IF NOT EXISTS sysprocesses(spid INTEGER, dbid INTEGER);"
                + "CREATE TEMP TABLE IF NOT EXISTS sysdatabases(dbid INTEGER, name TEXT);"
                + "DELETE FROM temp.sysprocesses; DELETE FROM temp.sysdatabases;", m_conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO temp.sysprocesses VALUES(@spid, @dbid)";
                foreach (TdsSession session in m_server.Sessions())
                {
                    if (session.Database != null)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@spid", session.Spid);
                        cmd.Parameters.AddWithValue("@dbid", m_server.DbId(session.Database));
                        cmd.ExecuteNonQuery();
                    }
                }
                cmd.CommandText = "INSERT INTO temp.sysdatabases VALUES(@dbid, @name)";
                foreach (string strDb in m_server.DbNames())
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@dbid", m_server.DbId(strDb));
                    cmd.Parameters.AddWithValue("@name", strDb);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 一个结果集：COLMETADATA, ROW..., DONE。整数、实数、二进制保持其类型, 其余为文本
        /// </summary>
        private static void WriteResult(SQLiteDataReader reader, BinaryWriter bw, byte byDone)
        {
            int iCols = reader.FieldCount;
            List<object[]> lsRows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[iCols];
                reader.GetValues(row);
                lsRows.Add(row);
            }
            // Types come from the values, not from declared columns. Integers go out as bigint, so
            // an int column reads as Int64, and decimals go out as float. Dates go out as text,
            // and so does every value in a column mixing, say, 1 and 'x'.
            byte[] byKinds = new byte[iCols];
            for (int i = 0; i < iCols; i++)
            {
                foreach (object[] row in lsRows)
                {
                    if (row[i] is DBNull)
                    {
                        continue;
                    }
                    byte byKind = Kind(row[i]);
                    // A column whose values are of several kinds is sent as text.
                    byKinds[i] = (byKinds[i] == 0 || byKinds[i] == byKind) ? byKind : (byte)0xE7;
                }
                if (byKinds[i] == 0)
                {
                    byKinds[i] = 0xE7;
                }
            }

            bw.Write((byte)0x81);
            bw.Write((ushort)iCols);
            for (int i = 0; i < iCols; i++)
            {
                bw.Write(0);
                bw.Write((ushort)0x0001);
                bw.Write(byKinds[i]);
                if (byKinds[i] == 0x26 || byKinds[i] == 0x6D)
                {
                    bw.Write((byte)8);
                }
                else
                {
                    bw.Write((ushort)0xFFFF);
                    if (byKinds[i] == 0xE7)
                    {
                        bw.Write(s_byCollation);
                    }
                }
                WriteBVarchar(bw, reader.GetName(i));
            }
            foreach (object[] row in lsRows)
            {
                bw.Write((byte)0xD1);
                for (int i = 0; i < iCols; i++)
                {
                    WriteValue(bw, byKinds[i], row[i]);
                }
            }
            WriteDone(bw, byDone, 0x11, lsRows.Count);
        }

        private static byte Kind(object value)
        {
            if (value is long || value is int || value is short || value is byte || value is sbyte || value is bool)
            {
                return 0x26;    // INTN
            }
            if (value is double || value is float || value is decimal)
            {
                return 0x6D;    // FLTN
            }
            return (byte)(value is byte[] ? 0xA5 : 0xE7);   // VARBINARY(max), NVARCHAR(max)
        }

        private static void WriteValue(BinaryWriter bw, byte byKind, object value)
        {
            if (byKind == 0x26 || byKind == 0x6D)
            {
                if (value is DBNull)
                {
                    bw.Write((byte)0);
                    return;
                }
                bw.Write((byte)8);
                if (byKind == 0x26)
                {
                    bw.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    bw.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                return;
            }
            if (value is DBNull)
            {
                bw.Write(ulong.MaxValue);
                return;
            }
            byte[] byValue = byKind == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            bw.Write((ulong)byValue.Length);
            if (byValue.Length > 0)
            {
                bw.Write(byValue.Length);
                bw.Write(byValue);
            }
            bw.Write(0);
        }

        private static void WriteBVarchar(BinaryWriter bw, string strValue)
        {
            bw.Write((byte)strValue.Length);
            bw.Write(Encoding.Unicode.GetBytes(strValue));
        }

        private static void WriteEnvChange(BinaryWriter bw, byte byType, string strNew, string strOld)
        {
            bw.Write((byte)0xE3);
            bw.Write((ushort)(1 + 1 + strNew.Length * 2 + 1 + strOld.Length * 2));
            bw.Write(byType);
            WriteBVarchar(bw, strNew);
            WriteBVarchar(bw, strOld);
        }

        private static void WriteDone(BinaryWriter bw, byte byToken, ushort iStatus, long lCount)
        {
            bw.Write(byToken);
            bw.Write(iStatus);
            bw.Write((ushort)0);
            bw.Write(lCount);
        }

        private static void WriteError(BinaryWriter bw, int iNumber, string strMessage)
        {
            byte[] byMessage = Encoding.Unicode.GetBytes(strMessage);
            byte[] byServer = Encoding.Unicode.GetBytes("stand-in");
            bw.Write((byte)0xAA);
            bw.Write((ushort)(4 + 1 + 1 + 2 + byMessage.Length + 1 + byServer.Length + 1 + 4));
            bw.Write(iNumber);
            bw.Write((byte)1);
            bw.Write((byte)16);
            bw.Write((ushort)strMessage.Length);
            bw.Write(byMessage);
            bw.Write((byte)(byServer.Length / 2));
            bw.Write(byServer);
            bw.Write((byte)0);
            bw.Write(0);
        }
    }
}
