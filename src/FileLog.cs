/*
 * Appends timestamped error lines to ErrLog.txt in the application's base directory. A static lock
 * keeps threads in this process from interleaving their lines, and any failure is swallowed so it
 * does not reach the caller.
 */
using System;
using System.IO;

namespace CommonLib
{
    /// <summary>
    /// 错误日志：把出错信息追加到程序所在目录下的错误日志文件
    /// </summary>
    public static class FileLog
    {
        /// <summary>
        /// 错误日志文件名，位于运行程序的基目录
        /// </summary>
        public const string strErrFileName = "ErrLog.txt";

        private static readonly object objLock = new object();

        /// <summary>
        /// 写一行错误日志：时间和信息。写日志失败不影响调用者
        /// </summary>
        /// <param name="strMsg">错误信息</param>
        public static void ErrWrite(string strMsg)
        {
            // Building the path also sits inside the try, so any error there loses only the log
            // line.
            try
            {
                string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strErrFileName);
                lock (objLock)
                {
                    File.AppendAllText(strPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMsg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
