/*
 * Per-category front end to a handler manager. Log and QuickLog prefix each entry with the current
 * process id in brackets and pass it, with this logger's category, to the manager set by
 * Initialize; for example, process 1234 logging "started" sends "[1234] started". QuickLog uses
 * the DefaultLogLevel and DefaultLogType properties. Initialize must run before any logging.
 */
using System;
namespace DORVODOR.LogService
{
    using Utility;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class Logger : ILogger
    {
        public Logger( string category )
        {
            _category = category;
        }

        public void Initialize( LogHandlerManagerBase manager )
        {
            _manager = manager;
        }

        public ILogHandlerManager GetHandlerManager()
        {
            return _manager;
        }

        public void Log( string logEntry, LogLevel logLevel, LogType logType )
        {
            System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
            _manager.Log(String.Format("[{0}] {1}", p.Id, logEntry), _category, logLevel, logType);
        }

        public void QuickLog( string logEntry )
        {
            System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
            _manager.Log(String.Format("[{0}] {1}", p.Id, logEntry), _category, _defaultLogLevel, _defaultLogType);
        }

        public LogLevel DefaultLogLevel
        {
            get
            {
                return _defaultLogLevel;
            }
            set
            {
                _defaultLogLevel = value;
            }
        }

        public LogType DefaultLogType
        {
            get
            {
                return _defaultLogType;
            }
            set
            {
                _defaultLogType = value;
            }
        }

        /// <summary>
        /// Not initialised, so it starts at the enum's zero value until DefaultLogType is set.
        /// </summary>
        private LogType             _defaultLogType;
        private LogHandlerManagerBase _manager = null;
        private string              _category = "";
        private LogLevel            _defaultLogLevel = LogLevel.None;
    }
}
