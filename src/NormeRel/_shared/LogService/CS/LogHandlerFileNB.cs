/*
 * Non-blocking variant of the file handler. HandleMessage only queues a copy of its arguments, and
 * a background thread appends queued entries to the file in batches. The queue and thread are
 * static, so all instances share one writer. Each GetInstance call aborts any previous thread and
 * starts a new one on the file name of the shared handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Utility;

namespace DORVODOR.LogService
{
    /// <summary>
    /// Snapshot of one HandleMessage call, kept in the queue until the writer thread saves it.
    /// </summary>
    internal class LogDescriptor
    {
        public string Message { get; set; }
        public string Category { get; set; }
        public DateTime DateTimeStamp { get; set; }
        public LogLevel LogLevel { get; set; }
        public LogType LogType { get; set; }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogHandlerFileNB : LogHandlerFile
    {
        /// <summary>
        /// The writer thread keeps the file name it was started with. Redirecting the base
        /// handler's file later does not change where queued entries go.
        /// </summary>
        private static Thread fileWriter = null;
        private static List<LogDescriptor> queue = new List<LogDescriptor>();

        public override void HandleMessage(string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp)
        {

            AppendFileLog(logEntry, category, logLevel, logType, dateTimeStamp);
        }

        public override object GetInstance(string configuration, string expectedInterface)
        {
            object retVal = base.GetInstance(configuration, expectedInterface);

            if (fileWriter != null)
            {
                fileWriter.Abort();
            }

            fileWriter = new Thread(new ParameterizedThreadStart(FileWriteDoer));
            fileWriter.IsBackground = true;
            fileWriter.Start(((LogHandlerFile)retVal).FileName);

            return retVal;
        }

        private static void AppendFileLog(
            string message,
            string category,
            LogLevel logLevel,
            LogType logType,
            DateTime dateTimeStamp)
        {
            lock (queue)
            {
                queue.Add(new LogDescriptor() { 
                    Message = message,
                    Category = category,
                    DateTimeStamp = dateTimeStamp,
                    LogLevel = logLevel,
                    LogType = logType
                });
            }
        }

        /// <summary>
        /// Escapes tab, CR and LF as the two-character texts \t, \r and \n. A multi-line message
        /// therefore stays on one row and cannot break the tab-separated columns.
        /// </summary>
        private static string FormatString(string str)
        {
            return str.Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Writer loop that never returns. Each pass sleeps 300 ms when the queue is empty, then
        /// copies up to 1000 entries from the head under the lock and writes them outside it.
        /// Afterwards it removes exactly the number written. New entries only join the tail and
        /// removals happen only here, so the first i entries are the ones just written. On failure,
        /// the reason goes to the event log, entries not yet removed stay queued, and the loop
        /// pauses 300 ms.
        /// </summary>
        private static void FileWriteDoer(object fileNameObj)
        {
            string fileName = fileNameObj as string;
            int writeAmount = 1000;
            int waitAmountWhenEmpty = 300;

            while (true)
            {
                try
                {


                    int i = 0;

                    if (queue.Count == 0)
                    {
                        Thread.Sleep(waitAmountWhenEmpty);
                    }

                    FileStream file = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    file.Seek(0, SeekOrigin.End);
                    List<LogDescriptor> batch;
                    lock (queue)
                    {
                        batch = queue.GetRange(0, Math.Min(queue.Count, writeAmount));
                    }

                    using (StreamWriter writer = new StreamWriter(file))
                    {
                        for (; i < batch.Count; i++)
                        {
                            LogDescriptor logEntry = batch[i];

                            // Unlike the base class, the last column is the culture's short time
                            // string rather than the padded millisecond format.
                            writer.WriteLine(
                            string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                                FormatString(logEntry.Message),
                                FormatString(logEntry.Category),
                                logEntry.LogLevel,
                                logEntry.LogType,
                                logEntry.DateTimeStamp.ToShortDateString(),
                                logEntry.DateTimeStamp.ToShortTimeString()));
                        }
                    }

                    lock (queue)
                    {
                        queue.RemoveRange(0, i);
                    }
                }
                catch (Exception e)
                {
                    EventLogger logger = new EventLogger();
                    logger.LogEvent("FileLoggerNB failed to save log entry. Reason:\n" + e.Message, "LoggingError", LogType.System);
                    Thread.Sleep(waitAmountWhenEmpty);
                }
            }
        }

    }
}
