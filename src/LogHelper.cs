/*
 * Appends log entries to one text file per day, in a log folder under the application base
 * directory. Log writes on the calling thread. BeginLog runs the same Log on a thread-pool thread
 * through the delegate's BeginInvoke and counts the call in _pending until EndLog runs, which is
 * what WaitForPendingLogs waits on. Every write goes through AppendMsg under _lock, so entries
 * from threads of this process do not interleave within the file.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace WinMsg
{
    public class LogHelper
    {
        private static readonly string _logDirectory = AppDomain.CurrentDomain.BaseDirectory + "log";
        private static object _lock = new object();
        /// <summary>
        /// Number of BeginLog calls whose EndLog has not yet run. It is raised before BeginInvoke
        /// so a waiter cannot see zero before the write is queued.
        /// </summary>
        private static int _pending;
        private delegate void LogHandler(string msg, Exception ex);

        public static void BeginLog(string msg)
        {
            Interlocked.Increment(ref _pending);
            LogHandler log = new LogHandler(Log);
            log.BeginInvoke(msg, null, new AsyncCallback(EndLog), log);
        }

        public static void BeginLog(string msg, Exception ex)
        {
            Interlocked.Increment(ref _pending);
            LogHandler log = new LogHandler(Log);
            log.BeginInvoke(msg, ex, new AsyncCallback(EndLog), log);
        }

        /// <summary>
        /// EndInvoke completes the asynchronous call and rethrows any exception Log raised. It is
        /// dropped here, since one left unhandled on a pool thread would end the whole process.
        /// </summary>
        private static void EndLog(IAsyncResult ir)
        {
            Interlocked.Decrement(ref _pending);
            LogHandler log = ir.AsyncState as LogHandler;
            try
            {
                log.EndInvoke(ir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks until every entry queued by BeginLog is written or given up, so that none is lost
        /// when the process ends.
        /// </summary>
        public static void WaitForPendingLogs()
        {
            while (Volatile.Read(ref _pending) > 0)
            {
                Thread.Sleep(10);
            }
        }

        public static void Log(string msg)
        {
            // Every entry starts with a separator line holding the local time in the current
            // culture's format.
            StringBuilder sb = new StringBuilder(string.Format("==============================={0}===============================\r\n", DateTime.Now.ToString()));
            sb.Append(msg);
            AppendMsg(sb.ToString());
        }

        /// <summary>
        /// Adds the exception's message and stack trace, and those of its direct inner exception
        /// only, then passes the text to Log for the time header.
        /// </summary>
        public static void Log(string msg, Exception ex)
        {
            StringBuilder sb = new StringBuilder(msg + "\r\n");
            if (ex != null)
            {
                sb.Append(ex.Message + "\r\n" + ex.StackTrace);
                if (ex.InnerException != null)
                {
                    sb.Append(ex.InnerException.Message + "\r\n" + ex.InnerException.StackTrace);
                }
            }
            Log(sb.ToString());
        }

        private static string GetLogFilePath()
        {
            CheckDirectory();

            // One file per local calendar date, named yyyyMMdd.txt; an entry written just after
            // midnight goes to the new day's file.
            string fileName = Path.Combine(_logDirectory, DateTime.Now.Date.ToString("yyyyMMdd") + ".txt");
            if (!File.Exists(fileName))
            {
                // The created stream is disposed at once so its handle does not block the
                // StreamWriter that opens the file next.
                File.Create(fileName).Dispose();
            }
            return fileName;
        }

        private static void CheckDirectory()
        {
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        private static void AppendMsg(string msg)
        {
            lock (_lock)
            {
                // The lock stays held through the retries. With 10 failures, another writer can
                // wait through nine sleeps, 450 ms in all, before the error is thrown.
                string path = GetLogFilePath();
                // A failed append is tried again 50 ms later, up to 10 tries in all; then the
                // last error is thrown.
                int tries = 0;
                while (true)
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(path, true))
                        {
                            sw.WriteLine(msg);
                            break;
                        }
                    }
                    catch
                    {
                        if (++tries == 10)
                        {
                            throw;
                        }
                        Thread.Sleep(50);
                    }
                }
            }
        }
    }
}
