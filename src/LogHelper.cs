using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UpgradeUI
{
    /// <summary>
    /// The log thread: LogInfo and LogError queue a timestamped line with its level, and one
    /// background thread appends the queue to LOG_PATH + LOG_NAME. Logging never throws and never
    /// waits for the file; after ExitThread new lines are dropped.
    /// </summary>
    public static class LogHelper
    {
        private const string LOG_PATH = "C:\\ProgramData\\Galvorio\\BiosUpdateService\\Log\\";
        private const string LOG_NAME = "UpgradeUI.log";
        private const string LEVEL_INFO = "INFO";
        private const string LEVEL_ERROR = "ERROR";

        private static BlockingCollection<string> mLogQueue = new BlockingCollection<string>();
        private static Thread mLogThread = StartLogThread();

        public static void LogInfo(string message)
        {
            AddLine(LEVEL_INFO, message);
        }

        public static void LogError(string message)
        {
            AddLine(LEVEL_ERROR, message);
        }

        /// <summary>
        /// Writes what is still queued, then stops the log thread.
        /// </summary>
        public static void ExitThread()
        {
            try
            {
                mLogQueue.CompleteAdding();
                mLogThread.Join();
            }
            catch (Exception)
            {
            }
        }

        private static void AddLine(string level, string message)
        {
            try
            {
                // TryAdd throws once CompleteAdding has run; that line is dropped.
                mLogQueue.TryAdd(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
            }
            catch (Exception)
            {
            }
        }

        private static Thread StartLogThread()
        {
            Thread thread = new Thread(WriteLogQueue);
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Takes every line that is queued at once and appends them together. A file that cannot
        /// be written loses those lines and nothing else.
        /// </summary>
        private static void WriteLogQueue()
        {
            foreach (string line in mLogQueue.GetConsumingEnumerable())
            {
                List<string> lines = new List<string> { line };
                string next;
                while (mLogQueue.TryTake(out next))
                {
                    lines.Add(next);
                }

                try
                {
                    Directory.CreateDirectory(LOG_PATH);
                    File.AppendAllLines(LOG_PATH + LOG_NAME, lines);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
