/*
 * Logger that discards everything. Its setters ignore their values, and the defaults always read
 * Debug and Undefined. GetHandlerManager returns null, so callers must check for null before using
 * the manager.
 */
using Utility;

namespace DORVODOR.LogService
{
    public class NullLogger : ILogger
    {
        #region ILogger Members

        public LogLevel DefaultLogLevel
        {
            get
            {
                return LogLevel.Debug;
            }
            set
            {
                //do nothing
            }
        }

        public LogType DefaultLogType
        {
            get
            {
                return LogType.Undefined;
            }
            set
            {
                //do nothing
            }
        }

        public ILogHandlerManager GetHandlerManager()
        {
            return null;
        }

        public void Log(string logEntry, LogLevel LogLevel, LogType LogType)
        {
            //do nothing
        }

        public void QuickLog(string logEntry)
        {
            //do nothing
        }

        #endregion
    }
}
