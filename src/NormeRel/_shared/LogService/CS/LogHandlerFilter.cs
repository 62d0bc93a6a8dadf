/*
 * Wraps another log handler and forwards a message only when it passes every enabled filter: a
 * regular expression on the text, a regular expression on the category, a list of allowed levels
 * and a list of allowed types. The filters run in that order and stop at the first failure. All
 * four are off by default, so a new filter forwards everything. Initialize with configuration, or
 * the public properties, switch them on. The level and type lists hold names, which are parsed to
 * enum values for each message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Utility;
using DORVODOR.CoreLib;

namespace DORVODOR.LogService
{
    /// <summary>
    /// Summary description for LogHandlerFilter.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogHandlerFilter : ILogHandler
    {       
        /// <summary>
        /// A null handler is accepted. Messages then pass through the filters but are not forwarded
        /// anywhere.
        /// </summary>
        public LogHandlerFilter(ILogHandler handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// A null configuration keeps the defaults, with every filter off.
        /// </summary>
        public void Initialize(IConfig configuration)
        {
            if (configuration != null)
            {
                LoadConfiguration(configuration);
            }
        }
        
        public string CategoryFilter
        {
            get
            {
                return _categoryFilter;
            }
            set
            {
                _categoryFilter = value;
            }
        }

        public string LogEntryFilter
        {
            get
            {
                return _logEntryFilter;
            }
            set
            {
                _logEntryFilter = value;
            }
        }

        public bool FilterLogEntries
        {
            get
            {
                return _filterLogEntry;
            }
            set
            {
                _filterLogEntry = value;
            }
        }

        public bool FilterCategories
        {
            get
            {
                return _filterCategory;
            }
            set
            {
                _filterCategory = value;
            }
        }

        /// <summary>
        /// Comma-separated level names. Setting "Info, Error" stores ["Info", "Error"] after
        /// trimming, and reading returns "Info,Error" without spaces.
        /// </summary>
        public string LogLevels
        {
            get
            {
                return string.Join(",", _logLevels.ToArray());
            }
            set
            {
                string[] levels = value.Split(',');

                IEnumerable<string> listLevels = levels.Select(x => x.Trim());

                _logLevels = new List<string>(listLevels);
            }
        }

        public bool FilterLogLevels
        {
            get
            {
                return _filterLogLevel;
            }
            set
            {
                _filterLogLevel = value;
            }
        }

        public string LogTypes
        {
            get
            {
                return string.Join(",", _logTypes.ToArray());
            }
            set
            {
                string[] types = value.Split(',');
                IEnumerable<string> listTypes = types.Select(x => x.Trim());

                _logTypes = new List<string>(listTypes);
            }
        }

        public bool FilterLogTypes
        {
            get
            {
                return _filterLogType;
            }
            set
            {
                _filterLogType = value;
            }
        }

        public void HandleMessage(string logEntry, string category, LogLevel logLevel, LogType logType, DateTime timeStamp)
        {
            bool logIt = true;

            if (FilterLogEntries)
            {
                // The pattern is compiled on every call and can match anywhere in the text unless
                // it uses anchors. The default "(?i).*" matches any string, including an empty
                // one.
                Regex n = new Regex(_logEntryFilter);
                logIt = n.Match(logEntry).Success;
            }

            if (logIt && FilterCategories)
            {
                Regex n = new Regex(_categoryFilter);
                logIt = n.Match(category).Success;
            }

            // Once this filter is on, a level must be listed to pass, so an empty list blocks
            // every message. Names that Enum.Parse rejects, including names with the wrong case,
            // are skipped silently.
            if (logIt && FilterLogLevels)
            {
                logIt = false;

                foreach (string level in _logLevels)
                {
                    try
                    {
                        LogLevel foundLevel = (LogLevel)Enum.Parse(typeof(LogLevel), level);

                        if (logLevel == foundLevel)
                        {
                            logIt = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (logIt && FilterLogTypes)
            {
                logIt = false;

                foreach (string type in _logTypes)
                {
                    try
                    {
                        LogType foundType = (LogType)Enum.Parse(typeof(LogType), type);

                        if (logType == foundType)
                        {
                            logIt = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (logIt && _handler != null)
            {
                _handler.HandleMessage(logEntry, category, logLevel, logType, timeStamp);
            }
        }

        #region private

        private ILogHandler _handler;
        /// <summary>
        /// The default patterns match everything, ignoring case. Turning a regex flag on without
        /// setting its pattern therefore still lets all messages through.
        /// </summary>
        private string _categoryFilter = "(?i).*";
        private string _logEntryFilter = "(?i).*";
        private bool _filterLogLevel = false;
        private bool _filterLogType = false;
        private bool _filterCategory = false;
        private bool _filterLogEntry = false;

        /// <summary>
        /// Flags are parsed with Convert.ToBoolean, which accepts "true" or "false" in any case and
        /// reads a null value as false. Any other text throws FormatException.
        /// </summary>
        private void LoadConfiguration(IConfig filterConfiguration)
        {
            _filterCategory = Convert.ToBoolean(filterConfiguration.GetValue("FilterCategory"));
            _filterLogEntry = Convert.ToBoolean(filterConfiguration.GetValue("FilterLogEntry"));
            _filterLogLevel = Convert.ToBoolean(filterConfiguration.GetValue("FilterLogLevel"));
            _filterLogType = Convert.ToBoolean(filterConfiguration.GetValue("FilterLogType"));
            _logEntryFilter = filterConfiguration.GetValue("LogEntryFilter");
            _categoryFilter = filterConfiguration.GetValue("CategoryFilter");

            GetLogTypes(filterConfiguration);
            GetLogLevels(filterConfiguration);
        }

        /// <summary>
        /// The exact, case-sensitive value "All" lists the System, User and Undefined types. Any
        /// other value goes through the LogTypes setter as a comma-separated list.
        /// </summary>
        private void GetLogTypes(IConfig filterConfiguration)
        {
            string logTypes = filterConfiguration.GetValue("LogTypeFilter");

            if (logTypes == "All")
            {
                _logTypes.Clear();
                _logTypes.Add(LogType.System.ToString());
                _logTypes.Add(LogType.User.ToString());
                _logTypes.Add(LogType.Undefined.ToString());
            }
            else
            {
                LogTypes = logTypes;
            }
        }

        /// <summary>
        /// Works like GetLogTypes: "All" lists None, Info, Debug and Error, and any other value is
        /// parsed as a comma-separated list.
        /// </summary>
        private void GetLogLevels(IConfig filterConfiguration)
        {
            string logLevels = filterConfiguration.GetValue("LogLevelFilter");

            if (logLevels == "All")
            {
                _logLevels.Clear();
                _logLevels.Add(LogLevel.None.ToString());
                _logLevels.Add(LogLevel.Info.ToString());
                _logLevels.Add(LogLevel.Debug.ToString());
                _logLevels.Add(LogLevel.Error.ToString());
            }
            else
            {
                LogLevels = logLevels;
            }
        }

        private List<string> _logLevels = new List<string>();
        
        private List<string> _logTypes = new List<string>();

        /// <summary>
        /// Private, so outside code can reach the wrapped handler only through reflection.
        /// </summary>
        private ILogHandler UnitTestGetWrappedHandler()
        {
            return _handler;
        }
        #endregion
    }
}
