/*
 * Collects log entries from any thread in one static queue, and a single writer thread writes them
 * to a per-day file in the log directory and to the console. Logger instances hold no state, so
 * creating one per call only enqueues. Initialize must run before anything is written, though
 * entries queued earlier wait in the queue. Uninitialize stops the writer once the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ScanSnapScanner
{
    public class Logger
    {
        static string LogDir = null;
        static ConcurrentQueue<Log> logQueue = new ConcurrentQueue<Log>();

        static bool writeLogLoopContinue = false;
        static Thread writeLogThread;
        public static void Initialize(string logDir)
        {
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            System.Diagnostics.Trace.Assert(Directory.Exists(logDir));
            LogDir = logDir;
            // The writer is a foreground thread, so the process cannot end until Uninitialize lets
            // the loop finish.
            var thread = new Thread(WriteLogLoop);
            writeLogLoopContinue = true;
            thread.Start();
            writeLogThread = thread;
        }

        public static void Uninitialize()
        {
            writeLogLoopContinue = false;
            // Join returns only after the writer has drained the queue, because the loop exits
            // only when it finds the queue empty with the flag cleared.
            writeLogThread.Join();
        }

        static void WriteLogLoop()
        {
            while (true)
            {
                if (logQueue.Count > 0)
                {
                    // The file name comes from the date at write time, not from the entry's Time,
                    // and the file is reopened in append mode for each batch.
                    using (var fileStream = new FileStream(Path.Combine(LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), FileMode.Append, FileAccess.Write, FileShare.None))
                    using (var sw = new StreamWriter(fileStream))
                    {
                        Log log;
                        while (logQueue.TryDequeue(out log))
                        {
                            sw.WriteLine(log.ToString());
                            System.Console.WriteLine(log.ToString());
                        }
                    }
                    // Loops straight back without sleeping, so entries enqueued during the batch
                    // are written at once and the exit check only happens on an empty queue.
                    continue;
                }
                else if (!writeLogLoopContinue)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        public void Trace(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Trace, Message = msg });
        }

        public void Debug(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Debug, Message = msg });
        }

        public void Info(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Info, Message = msg });
        }

        public void Warn(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Warn, Message = msg });
        }

        public void Error(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Error, Message = msg });
        }

        public void Fatal(string msg)
        {
            logQueue.Enqueue(new Log { Time = DateTime.Now, Level = LogLevel.Fatal, Message = msg });
        }
    }
}
