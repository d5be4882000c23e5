/*
 * Appends timestamped messages to a per-day log file in the shared temp folder. It uses a single
 * static instance whose constructor creates the folder, fixes the file name and writes a note file
 * there. Writes are serialized by one lock, and Log swallows every failure, so logging does not
 * throw to its callers.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace _IXDEZA
{
    public class Logger
    {
        public static string LogFilePath;
        private static Logger logger = new Logger();

        Logger()
        {
            string logPath = ConstValues.TempPath;
            Directory.CreateDirectory(logPath);
            // The date is taken once, when the instance is built, so a process that runs past
            // midnight keeps writing to the earlier day's file.
            LogFilePath = Path.Combine(logPath, DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            Tools.TryCatchShell(() =>
            {
                File.WriteAllText(Path.Combine(logPath, "本文件夹用于存放91PITU的日志文件和临时文件.txt"),
                    "本文件夹用于存放91PITU的日志文件和临时文件，这些文件可以帮助我们确定和排查问题，您可以删除它们，但它们还会重新生成。");
            }, null, false);
        }

        private void LogString(string message)
        {
            try
            {
                string log = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\n") + message + "\r\n\r\n\r\n";
                lock(logFileLock)
                {
                    File.AppendAllText(LogFilePath, log);
                }
            }
            catch { }
        }

        static object logFileLock = new object();

        public static void Log(string message)
        {
            try
            {
                if (logger == null)
                {
                    logger = new Logger();
                }
                logger.LogString(message);
            }
            catch { }
        }

        public static void Log(string message, Exception e)
        {
            // Walks the InnerException chain, appending each exception's message and stack trace,
            // outermost first.
            while (e != null)
            {
                message += "\r\n" + e.Message + "\r\n" + e.StackTrace;
                e = e.InnerException;
            }
            Log(message);
        }

        public static void Log(Exception e)
        {
            Log("", e);
        }
    }
}
