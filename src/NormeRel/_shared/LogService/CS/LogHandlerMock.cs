using System;
using System.Runtime.InteropServices;
using Utility;

namespace DORVODOR.LogService
{
    /// <summary>
    /// Summary description for LogHandlerMock 
    /// </summary>	
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogHandlerMock : ILogHandler, ILoadable
    {        
		/// <summary>
		/// Field initializers run before this constructor, so each Actual value starts equal to its
		/// Expected default: empty strings, LogType.System and the default value of LogLevel. A new
		/// mock therefore already matches its own expectations.
		/// </summary>
		public LogHandlerMock() 
		{
            ActualLogType = ExpectedLogType;
            ActualLogLevel = ExpectedLogLevel;
            ActualLogEntry = ExpectedLogEntry;
            ActualCategory = ExpectedCategory;
		}

        #region Properties
        public string ExpectedLogEntry
        {
            get
            {
                return _expectedLogEntry;
            }
            set
            {
                _expectedLogEntry = value;
            }
        }

        public string ExpectedCategory
        {
            get
            {
                return _expectedCategory;
            }
            set
            {
                _expectedCategory = value;
            }
        }

        public LogLevel ExpectedLogLevel
        {
            get
            {
                return _expectedLogLevel;
            }
            set
            {
                _expectedLogLevel = value;
            }
        }

        public LogType ExpectedLogType
        {
            get
            {
                return _expectedLogType;
            }
            set
            {
                _expectedLogType = value;
            }
        }

        public string ActualLogEntry
        {
            get
            {
                return _actualLogEntry;
            }
            set
            {
                _actualLogEntry = value;
            }
        }

        public string ActualCategory
        {
            get
            {
                return _actualCategory;
            }
            set
            {
                _actualCategory = value;
            }
        }

        public LogLevel ActualLogLevel
        {
            get
            {
                return _actualLogLevel;
            }
            set
            {
                _actualLogLevel = value;
            }
        }

        public LogType ActualLogType
        {
            get
            {
                return _actualLogType;
            }
            set
            {
                _actualLogType = value;
            }
        }
        #endregion

        /// <summary>
        /// Overwrites the previous values, so only the latest message is kept.
        /// </summary>
        public void HandleMessage(
            string logEntry, 
            string category,
            LogLevel logLevel,
            LogType logType,
            DateTime dateTimeStamp)
        {
            _actualLogEntry = logEntry;
            _actualCategory = category;
            _actualLogLevel = logLevel;
            _actualLogType = logType;
        }

        /// <summary>
        /// Throws ArgumentException when the named interface is not implemented. Otherwise it
        /// returns this, so each loaded mock acts as its own handler rather than a shared one.
        /// </summary>
        public object GetInstance(
            string configuration,
            string expectedInterface)
        {
            if (GetType().GetInterface(expectedInterface) == null)
            {
                throw new ArgumentException(
                    string.Format("Component doesn't implement this interface: {0}", expectedInterface));
            }

            return this;
        }

        #region private
        private LogLevel _expectedLogLevel;
        private LogLevel _actualLogLevel;

        private string _expectedLogEntry = "";
        private string _actualLogEntry = "";

        private string _expectedCategory = "";
        private string _actualCategory = "";

        private LogType _expectedLogType = LogType.System;
        private LogType _actualLogType = LogType.System;
        #endregion
    }
}
