using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace ElraBex
{
    /// <summary>
    /// Callers queue entries with the WriteLog methods and PushLogs appends them to service.log.
    /// Instances made through the public constructor share that file with Instance.
    /// </summary>
    public sealed class ServiceLogger
    {
        /// <summary>
        /// ServiceLogger lazy constructor
        /// </summary>
        private static readonly Lazy<ServiceLogger> lazy = new Lazy<ServiceLogger>(() => new ServiceLogger("Aras Enterprise Search Agent", "Application"));

        /// <summary>
        /// Lazy constructor returns.
        /// </summary>
        public static ServiceLogger Instance => lazy.Value;

        /// <summary>
        /// Message pattern for service log entries.
        /// </summary>
        private const string _sMessagePattern = "{0} {1} {2}";

        /// <summary>
        /// Service event source name.
        /// </summary>
        private string _sServiceName;
        /// <summary>
        /// EventLog name.
        /// </summary>
        private string _sLogName;
        /// <summary>
        /// Path to service log file.
        /// </summary>
        private string _sLogFilePath;

        /// <summary>
        /// Service log message queue.
        /// </summary>
        private ConcurrentQueue<KeyValuePair<string, EventLogEntryType>> _lstLog;

        /// <summary>
        /// The constructor for the service logger.
        /// </summary>
        /// <param name="sServiceName">A service event source name.</param>
        /// <param name="sLogName">The event log name.</param>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "sLog")]
        public ServiceLogger(string sServiceName = "Aras Enterprise Search Agent", string sLogName = "Application")
        {
            _sLogName = sLogName;
            _sServiceName = sServiceName;
            // The path follows the application base directory, not the working directory.
            _sLogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"service.log");
            _lstLog = new ConcurrentQueue<KeyValuePair<string, EventLogEntryType>>();

            // Creating an event source needs administrative rights; without them this throws out
            // of the constructor and out of Instance.
            if (!EventLog.SourceExists(_sServiceName))
            {
                EventLog.CreateEventSource(_sServiceName, _sLogName);
            }
        }

        /// <summary>
        /// Writes a log message to the windows event log.
        /// </summary>
        /// <param name="sMessage">A message text.</param>
        /// <param name="entryType">The windows event log message level.</param>
        private void writeLogMsg(string sMessage, EventLogEntryType entryType)
        {
            try
            {
                if (!String.IsNullOrEmpty(sMessage))
                {
                    using (EventLog sLog = new EventLog())
                    {
                        sLog.Source = _sServiceName;
                        sLog.Log = _sLogName;
                        sLog.WriteEntry(sMessage, entryType);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes an informational log message to the service log queue.
        /// </summary>
        /// <param name="sMessage">A message text.</param>
        public void WriteLogMsg(string sMessage)
        {
            // A null message still yields a line, because Format renders null as empty after the
            // prefix.
            _lstLog.Enqueue(
                new KeyValuePair<string, EventLogEntryType>(
                    string.Format(_sMessagePattern, EventLogEntryType.Information.ToString(), DateTime.Now, sMessage), 
                    EventLogEntryType.Information));
        }

        /// <summary>
        /// Writes an error message to the service log queue.
        /// </summary>
        /// <param name="sMessage">A message text.</param>
        public void WriteLogErrorMsg(string sMessage)
        {
            _lstLog.Enqueue(
                new KeyValuePair<string, EventLogEntryType>(
                    String.Format(_sMessagePattern, EventLogEntryType.Error.ToString(), DateTime.Now, sMessage), 
                    EventLogEntryType.Error));
        }

        /// <summary>
        /// Writes a warning message to the service log queue.
        /// </summary>
        /// <param name="sMessage">A message text.</param>
        public void WriteLogWarningMsg(string sMessage)
        {
            _lstLog.Enqueue(
                new KeyValuePair<string, EventLogEntryType>(
                    String.Format(_sMessagePattern, EventLogEntryType.Warning.ToString(), DateTime.Now, sMessage), 
                    EventLogEntryType.Warning));
        }

        /// <summary>
        /// Pushes service log entries queue to the log file.
        /// </summary>
        public void PushLogs()
        {
            // This count is read once, before the file is opened.
            int count = _lstLog.Count;

            if (count > 0)
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(_sLogFilePath))
                    {
                        // Counting down from the snapshot keeps one push bounded, so entries
                        // enqueued while the file is open wait for the next push. If the write
                        // throws, entries not yet dequeued stay queued.
                        for (; count > 0; count--)
                        {
                            KeyValuePair<string, EventLogEntryType> log;

                            _lstLog.TryDequeue(out log);
                            // Every queued text carries the level and time prefix, so it is never
                            // empty. This check only skips the default pair left by a failed
                            // TryDequeue.
                            if (!String.IsNullOrEmpty(log.Key))
                            {
                                sw.WriteLine(log.Key);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // writeLogMsg swallows its own failures, so this catch never rethrows.
                    writeLogMsg(ex.Message, EventLogEntryType.Error);
                }
            }
        }
    }
}
