/*
 * Writes log entries to a single file under the local application data folder through one worker
 * thread. Callers only add a LogInfo to an in-memory list and signal an AutoResetEvent. The
 * worker, started on the first Log call, drains the list in order and appends each entry's UTF-8
 * text to the shared file stream. It checks the file size every 100 entries and flushes once the
 * list is empty. The Log and Write methods and Close catch their own exceptions, so logging
 * through them never throws into the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    /// <summary>
    /// 程序的日志记录
    /// </summary>
    internal class Logger
    {
        #region

        /// <summary>
        /// Set by each Log call and waited on by the worker. Several Sets before the worker wakes
        /// collapse into one, which does no harm because the worker empties the whole list each
        /// time.
        /// </summary>
        private readonly AutoResetEvent logSignalEvent = new AutoResetEvent(false);
        /// <summary>
        /// Queue of pending entries; each add and remove takes a lock on the list itself.
        /// </summary>
        private readonly List<LogInfo> logList = new List<LogInfo>();
        private readonly static Logger m_Instance;
        public  static readonly String LogFileFolder;
        public  static readonly String LogFilePath;
        private          Thread logThread;
        /// <summary>
        /// Static and shared by the worker, rotation and Close; it stays null if the static
        /// constructor failed.
        /// </summary>
        private static   FileStream logFileStream;
        
        #endregion

        /// <summary>
        /// 创建Logger类的新实例
        /// </summary>
        private Logger()
        {
        }
        static Logger()
        {
            m_Instance = new Logger();
            try
            {
                LogFileFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvtaZoConnectorforScanners");
                if (!Directory.Exists(LogFileFolder))
                {
                    Directory.CreateDirectory(LogFileFolder);
                }
                LogFilePath = Path.Combine(LogFileFolder, "EvtaZoConnectorforScanners.log");
                // Opened once for appending with FileShare.Read and a 1 MB buffer, so other
                // readers can open the file while it is held; any failure here is swallowed.
                logFileStream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read, 1048576);
            }
            catch (Exception)
            {
            }
        }

        #region 公共函数方法接口

        /// <summary>
        /// 获取Logger类的唯一实例
        /// </summary>
        public static Logger Instance
        {
            get { return m_Instance; }
        }
        /// <summary>
        /// 记录一个日志
        /// </summary>
        /// <param name="level">日志的等级</param>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public void Log(LogLevel level, object sender, string message)
        {
            try
            {
                Log(level, sender, message, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 记录一个日志
        /// </summary>
        /// <param name="level">日志的等级</param>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        /// <param name="data">要记录日志的数据</param>
        public void Log(LogLevel level, object sender, string message, object data)
        {
            try
            {
                LogInfo logInfo = new LogInfo(level, sender, DateTime.Now, message, data);
                Log(logInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 记录一个日志
        /// </summary>
        /// <param name="logInfo">日志信息的对象</param>
        public void Log(LogInfo logInfo)
        {
            try
            {
                // Double-checked creation: the outer test skips the lock on most calls, and the
                // inner one stops two first callers from each starting a worker. It also starts a
                // new worker after the old one has cleared logThread.
                if (logThread == null)
                {
                    lock (logSignalEvent)
                    {
                        if (logThread == null)
                        {
                            logThread = new Thread(LogThreadJob);
                            logThread.IsBackground = true;
                            logThread.Start();
                        }
                    }
                }

                lock (logList)
                {
                    logList.Add(logInfo);
                }
                // Signals only after the entry is in the list, so the woken worker finds it.
                logSignalEvent.Set();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 日志记录线程的工作方法
        /// </summary>
        private void LogThreadJob()
        {
            try
            {
                int i = 0;
                while (true)
                {
                    logSignalEvent.WaitOne();
                    // Keeps taking the oldest entry until the list is empty, so entries added
                    // while it writes are handled in this same pass.
                    while (logList.Count > 0)
                    {
                        byte[] bytes;
                        lock (logList)
                        {
                            // Formatting and removal happen under the lock, but the file write
                            // happens outside it, so callers are not held up by disk I/O.
                            bytes = Encoding.UTF8.GetBytes(logList[0].ToString());
                            logList.RemoveAt(0);
                        }
                        logFileStream.Write(bytes, 0, bytes.Length);
                        // Size is checked only every 100 writes; the counter carries over across
                        // wake-ups.
                        if ((++i) >= 100)
                        {
                            i = 0;
                            CheckLogFileSize();
                        }
                    }
                    // Flushes once per drained batch rather than per entry.
                    logFileStream.Flush();
                }
            }
            catch (Exception)
            {
                // Lets the next Log call start a new worker for the entries still queued.
                logThread = null;
            }
        }

        /// <summary>
        /// Copies the log file to targetPath, replacing it. The log is read with write sharing,
        /// because the logger keeps the file open for writing.
        /// </summary>
        public static void CopyLogFile(string targetPath)
        {
            using (var source = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = File.Create(targetPath)) source.CopyTo(target);
        }

        /// <summary>
        /// Flushes and releases the shared stream. Nothing here reopens it afterwards, so it
        /// belongs at the end of the program's logging.
        /// </summary>
        public static void Close()
        {
            try
            {
              logFileStream.Flush();
              logFileStream.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private void CheckLogFileSize()
        {
            try
            {
                //5M
                if (logFileStream.Length < 5242880)
                    return;

                // Rotation starts only at 5 MB (5,242,880 bytes), and the stream must be flushed
                // and closed before the file can be renamed.
                logFileStream.Flush();
                logFileStream.Dispose();
                FileInfo fileInfo = new FileInfo(LogFilePath);
                // If the move fails, the stream is still reopened and the same file grows on.
                try
                {
                    // The backup keeps the folder and base name, adds a timestamp in "yyyyMMdd
                    // HHmmss" form and ends in .bak, so rotations in different seconds get
                    // different names.
                    fileInfo.MoveTo(Path.Combine(Path.GetDirectoryName(LogFilePath), Path.GetFileNameWithoutExtension(LogFilePath) + String.Format("{0}.bak", DateTime.Now.ToString("yyyyMMdd HHmmss"))));
                }
                catch (Exception)
                {
                }
                // A fresh file at LogFilePath is then opened with the same sharing and buffer as
                // in the static constructor.
                logFileStream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read, 1048576);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 写日志到日志记录器中
        /// </summary>
        /// <param name="level">日志的等级</param>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public static void Write(LogLevel level, object sender, string message)
        {
            try
            {
                // All Write helpers end here and reach Log(level, sender, message, null), which
                // stamps the entry with DateTime.Now.
                Instance.Log(level, sender, message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 写类型为Error的日志到日志记录器中
        /// </summary>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public static void WriteError(object sender, string message)
        {
            try
            {
                Write(LogLevel.Error, sender, message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 写类型为Info的日志到日志记录器中
        /// </summary>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public static void WriteInfo(object sender, string message)
        {

            try
            {
                Write(LogLevel.Info, sender, message);
            }
            catch (Exception)
            {
            }

        }
    /// <summary>
    /// 写类型为Debug的日志到日志记录器中
    /// </summary>
    /// <param name="sender">记录日志的对象</param>
    /// <param name="message">要记录日志的内容</param>
        public static void WriteDebug(object sender, string message)
        {
            try
            {
                Write(LogLevel.Debug, sender, message);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 写类型为Exception的日志到日志记录器中
        /// </summary>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        /// <param name="ex">要记录日志的异常</param>
        public static void WriteException(object sender, string message, Exception ex)
        {
            try
            {
                // The message is followed by a line break and the exception's ToString output,
                // stack trace included, and is logged at Error level. For example, message
                // "Upload" and an IOException give "Upload", a newline, then the exception text.
                StringBuilder messageBuilder = new StringBuilder(message);
                messageBuilder.AppendLine();
                messageBuilder.Append(ex);
                Write(LogLevel.Error, sender, messageBuilder.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 写类型为Audit的日志到日志记录器中
        /// </summary>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public static void WriteAudit(object sender, string message)
        {
            try
            {
                Write(LogLevel.Audit, sender, message);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 写类型为Warning的日志到日志记录器中
        /// </summary>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="message">要记录日志的内容</param>
        public static void WriteWarning(object sender, string message)
        {
            try
            {
                Write(LogLevel.Warning, sender, message);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
