// Stand-in for SQL Server, for running DatabaseLib's SQL Server jobs where no SQL Server can be had.
// It listens on 127.0.0.1, keeps one SQLite file per database in a folder, and hands the SQL to SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// SQL Server的替身：接受TDS连接，每个连接一个会话，每个数据库是文件夹中的一个SQLite文件
    /// </summary>
    public class TdsServer
    {
        public int Port { get; private set; }
        public string Folder { get; private set; }

        private TcpListener m_listener;
        private readonly List<TdsSession> m_lsSessions = new List<TdsSession>();
        // dbid is the position in this list plus one; master is 1.
        private readonly List<string> m_lsDbNames = new List<string>();
        private int m_iNextSpid = 51;

        /// <summary>
        /// 启动替身
        /// </summary>
        /// <param name="iPort">监听端口, 0: 任一空闲端口</param>
        /// <param name="strFolder">数据库文件夹</param>
        public static TdsServer Start(int iPort, string strFolder)
        {
            TdsServer server = new TdsServer();
            server.Folder = Path.GetFullPath(strFolder);
            Directory.CreateDirectory(server.Folder);
            if (!File.Exists(server.DbPath("master")))
            {
                File.Create(server.DbPath("master")).Dispose();
            }
            server.DbId("master");
            server.m_listener = new TcpListener(IPAddress.Loopback, iPort);
            server.m_listener.Start();
            server.Port = ((IPEndPoint)server.m_listener.LocalEndpoint).Port;
            new Thread(server.Accept) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            m_listener.Stop();
            foreach (TdsSession session in Sessions())
            {
                session.Kill();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                TdsSession session;
                lock (m_lsSessions)
                {
                    session = new TdsSession(this, client, m_iNextSpid++);
                    m_lsSessions.Add(session);
                }
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        internal void Remove(TdsSession session)
        {
            lock (m_lsSessions)
            {
                m_lsSessions.Remove(session);
            }
        }

        internal List<TdsSession> Sessions()
        {
            lock (m_lsSessions)
            {
                return new List<TdsSession>(m_lsSessions);
            }
        }

        internal string DbPath(string strName)
        {
            return Path.Combine(Folder, strName + ".db");
        }

        /// <summary>
        /// Ids are given in the order names are first seen and last only while this process runs.
        /// SQL Server gives its system databases fixed ids (master 1, tempdb 2, model 3, msdb 4)
        /// and keeps database ids across restarts.
        /// </summary>
        internal int DbId(string strName)
        {
            lock (m_lsDbNames)
            {
                int i = m_lsDbNames.FindIndex(s => string.Equals(s, strName, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    m_lsDbNames.Add(strName);
                    i = m_lsDbNames.Count - 1;
                }
                return i + 1;
            }
        }

        internal List<string> DbNames()
        {
            return Directory.GetFiles(Folder, "*.db").Select(Path.GetFileNameWithoutExtension).ToList();
        }
    }
}
