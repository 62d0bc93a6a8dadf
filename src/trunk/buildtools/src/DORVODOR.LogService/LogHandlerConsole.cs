/*
 * Writes log entries to the console, one output line for each newline-separated part of an entry,
 * laid out by a tab-separated column template. GetInstance makes the first instance the shared
 * handler, reads the column selection from configuration, and registers three event handlers that
 * can later change the columns, turn output off and on, or set console colors.
 * ProcessColumnSelection rebuilds the template that BuildLog fills in for each line. If the
 * configured selection is invalid, HandleMessage reports that error instead of logging until a
 * valid selection arrives through the column event. When the process name contains "pythonw",
 * output goes to a file in the temp folder instead of the console.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices;

using NetExceptions = DORVODOR.NetExceptions;
using Utility;
using DORVODOR.CoreLib;
using CoreLib = DORVODOR.CoreLib;
    
namespace DORVODOR.LogService
{
    /// <summary>
    /// Holds per-instance state (the disable flag, the bad-selection text and the template) that
    /// the nested event handlers change through their reference to this instance.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class LogHandlerConsole : ILogHandler, ILoadable
    {
        /// <summary>
        /// A template is just column words joined by tabs, and BuildLog swaps each word for its
        /// value, so this default prints all five columns in this order.
        /// </summary>
        private const string    _defaultFormat = "logentry\tcategory\tloglevel\tlogtype\tdatetime";

        /// <summary>
        /// Non-empty only when the configured selection failed to parse in GetInstance. While it is
        /// set, HandleMessage writes an error instead of entries. A successful
        /// ProcessColumnSelection clears it.
        /// </summary>
        private string          _badColumnsSelected = "";
        /// <summary>
        /// Set through the DisableSessionConsoleLogging event; while it is true, HandleMessage
        /// drops every entry.
        /// </summary>
        private bool            _tempDisable = false;
        
        /// <summary>
        /// Static, so it is shared by every instance: GetInstance returns whichever instance
        /// reached it first, and only that instance registers event handlers.
        /// </summary>
        protected static ILogHandler _soleHandler = null;

        private string          _logFormat = _defaultFormat;

        // Variables to register event handlers
        const string            ChangeSessionLogConsoleColumns = "ChangeSessionLogConsoleColumns";
        /// <summary>
        /// Event names passed to RegisterHandler in GetInstance; whoever raises these events must
        /// use the same strings.
        /// </summary>
        const string            DisableSessionConsoleLogging = "DisableSessionConsoleLogging";
        const string            ChangeConsoleOutputColors = "ChangeConsoleOutputColors";
        
        /// <summary>
        /// The field initializer for _validColumns runs before this body, so the list is ready
        /// here. It ends up holding exactly the five lower-case words the default template uses,
        /// and ProcessColumnSelection accepts only these.
        /// </summary>
        public LogHandlerConsole()
        {
            _validColumns.Add("logentry");
            _validColumns.Add("category");
            _validColumns.Add("loglevel");
            _validColumns.Add("logtype");
            _validColumns.Add("datetime");
        }

        /// <summary>
        /// Holds the most recently built line; because it is an instance field rather than a local,
        /// it keeps its value between calls.
        /// </summary>
        string useLogEntry;
        public void HandleMessage( string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp )
        {
            if (_tempDisable)
                return;
                
            // When the configured columns were bad, each call writes the error to the event log
            // and then through Log(string), which on the pythonw path replaces the file. The entry
            // itself is never written.
            if (_badColumnsSelected.Length > 0)
            {
                EventLogger logger = new EventLogger();
                String badColumnErrorMessage = String.Format("One or more columns selected were invalid(ConsoleLogger): {0}.  You can correct this through the configuration editor or by calling dorvodorSetSessionConsoleLogColumns and passing valid column values.", _badColumnsSelected);
                logger.LogEvent(badColumnErrorMessage, "DORVODOR", LogType.Error);
                Log(badColumnErrorMessage);
                return;
            }

            // Only minutes, seconds and milliseconds below 10 get one leading zero, and the hour
            // is not padded. For example, 9:05:07 and 3 ms gives "9:05:07:03", and 45 ms gives
            // "9:05:07:45".
            String dateTime = String.Format( "{0}:{4}{1}:{5}{2}:{6}{3}", dateTimeStamp.Hour, 
                                                                            dateTimeStamp.Minute, 
                                                                            dateTimeStamp.Second,  
                                                                            dateTimeStamp.Millisecond,
                                                                            dateTimeStamp.Minute < 10 ? "0":"", 
                                                                            dateTimeStamp.Second < 10 ? "0":"", 
                                                                            dateTimeStamp.Millisecond < 10 ? "0":"");

            // Each line of a multi-line entry becomes its own output line. A trailing '\r' is
            // trimmed and tabs become four spaces, so that tabs only separate columns.
            string[] logStrings = logEntry.Split('\n');
            foreach (string useLogEntryPartial in logStrings)
            {
                // A "Public" category with LogLevel.None bypasses the column template and is
                // written as "Public: " plus the text. Under HAF automation it is not written at
                // all.
                if ((category == "Public") && (logLevel == LogLevel.None))
                {
                    if (!LoggingService.underHAFAutomation)
                    {
                        useLogEntry = "Public: " + useLogEntryPartial.Trim('\r').Replace("\t", "    ");
                        Log(useLogEntry, true);
                    }
                    continue; //Logger is doing pretty logging :(
                }
                else
                {
                    useLogEntry = BuildLog(useLogEntryPartial.Trim('\r').Replace("\t", "    "), category, logLevel, logType, dateTimeStamp, dateTime);
                    Log(useLogEntry, true);
                }
            }
        }

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleTextAttribute(IntPtr hConsoleOutput, ushort wAttributes);
        
        /// <summary>
        /// Called by DisableSessionConsoleLoggingEventHandler. True stops all output from
        /// HandleMessage until it is called again with false.
        /// </summary>
        internal void TempDisable( bool disable )
        {
            _tempDisable = disable;
        }



        /// <summary>
        /// append only matters on the pythonw path. True appends the text plus a newline to the
        /// temp file. False deletes the file and rewrites it with just this text and no newline.
        /// Console write failures are swallowed, and file write failures go to the event log.
        /// </summary>
        private void Log(string log, bool append)
        {
            // The process name is lower-cased, so any casing of "pythonw" anywhere in the name
            // selects the file path.
            if (!System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToLower().Contains("pythonw"))
            {
                try
                {
                    System.Console.WriteLine(log);
                }
                catch {}
            }
            else
            {
                // PythonWin hack.
                try
                {
                    if (append)
                    {
                        string filename = System.Environment.ExpandEnvironmentVariables("%temp%\\___pythonwin__dorvodor__loghack");
                        File.AppendAllText(filename, log + System.Environment.NewLine);
                    }
                    else
                    {
                        string filename = System.Environment.ExpandEnvironmentVariables("%temp%\\___pythonwin__dorvodor__loghack");
                        if (File.Exists(filename))
                                File.Delete(filename);
                        File.WriteAllText(filename, log);
                    }
                }
                catch (System.Exception e)
                {
                    Utility.EventLogger logger = new Utility.EventLogger();
                    logger.LogEvent(
                        String.Format(
                            "Failed to write to backup log: {0}", e.Message), 
                        "DORVODOR", 
                        LogType.Error);
                }
            }
        }

        /// <summary>
        /// Used for the bad-column error, so on the pythonw path the file holds only the latest
        /// error.
        /// </summary>
        private void Log(string log)
        {
            Log(log, false);
        }
        
        /// <summary>
        /// "logentry" is replaced last, so words such as "category" inside the entry text are not
        /// themselves replaced. Example: template "category\tlogentry", category "Net", entry "hi"
        /// gives "Net\thi".
        /// </summary>
        private string BuildLog(string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp, string timeFormat)
        {
            string useLogEntry = _logFormat;

            useLogEntry = useLogEntry.Replace("category", category);
            useLogEntry = useLogEntry.Replace("loglevel", logLevel.ToString());
            useLogEntry = useLogEntry.Replace("logtype", logType.ToString());
            // The date column is the short date string, a space, and the time string built in
            // HandleMessage.
            useLogEntry = useLogEntry.Replace("datetime", String.Format("{0} {1}", dateTimeStamp.Date.ToShortDateString(), timeFormat));
            useLogEntry = useLogEntry.Replace("logentry", logEntry);

            return useLogEntry;
        }

        /// <summary>
        /// Every argument is read as a string, but colors change only when there are exactly two:
        /// foreground first, then background. Enum.Parse matches ConsoleColor names
        /// case-sensitively, and a name that fails to parse sets that color to White. Any other
        /// argument count changes nothing.
        /// </summary>
        private void ChangeConsoleColors(CoreLib.IInteropEnumerable args)
        {
            List<string> colorSelections = new List<string>();
            for (int i = 0; i < args.Count(); i++) 
            {
                colorSelections.Add(args.Next() as string);
            }
            if (colorSelections.Count == 2)
            {
                //Set the foreground color
                try 
                {   
                    Console.ForegroundColor = (ConsoleColor)Enum.Parse(typeof(System.ConsoleColor), colorSelections[0]);
                }
                catch
                {
                    Console.ForegroundColor = ConsoleColor.White;
                }
                //Set the background color
                try
                {
                    Console.BackgroundColor = (ConsoleColor)Enum.Parse(typeof(System.ConsoleColor), colorSelections[1]);
                }
                catch
                {
                    Console.BackgroundColor = ConsoleColor.White;
                }
            }
        }

        private List<string> _validColumns = new List<string>();
        /// <summary>
        /// Splits on commas. A lone "all" in any case and with surrounding spaces restores the
        /// default. Otherwise each trimmed, lower-cased name must be in _validColumns, and the
        /// first bad name throws before any state changes, so the old template stays. Input order
        /// sets column order and duplicates are kept. For example, " LogLevel,logentry" gives
        /// "loglevel\tlogentry". An empty string splits to one empty name and throws.
        /// </summary>
        private void ProcessColumnSelection(string columnSelection)
        {
            char[] delimiters = {','};


            string[] columns = columnSelection.Split(delimiters);
            if (columns.Length == 1 && String.Compare(columns[0].Trim(), "all", true) == 0)
            {
                _logFormat = _defaultFormat;
                return;
            }

            List<string> selectedColumns = new List<string>();
            foreach (string column in columns)
            {
                if (_validColumns.Contains(column.Trim().ToLower()))
                {
                    selectedColumns.Add(column.Trim().ToLower());
                }
                else
                {
                    throw new NetExceptions.DORVODORBadConsoleColumnsFormattingException(
                        String.Format(
                        "{0} is not a valid column.  Valid input: "+
                        "All or any comma-delimited combination of: " +
                        "LogEntry, LogLevel, LogType, Category, DateTime.",
                    column));
                }
            }

            // Clearing this lets a valid selection that arrives through the column event resume
            // normal logging after a bad configured value.
            _badColumnsSelected = "";
            _logFormat = String.Join("\t", selectedColumns.ToArray());
        }

        #region Event Handlers

        private class ChangeColumnFormattingHandler : IEventHandler
        {
            private LogHandlerConsole _parent;

            public ChangeColumnFormattingHandler(LogHandlerConsole console)
            {
                _parent = console;
            }

            /// <summary>
            /// Ignores the event unless it has exactly one argument. An invalid selection makes
            /// ProcessColumnSelection throw out of Handle, and the current template is kept.
            /// </summary>
            public void Handle(CoreLib.IInteropEnumerable args)
            {
                if (args.Count() == 1)
                {
                    string requestedColumnOutput = args.Next().ToString();

                    _parent.ProcessColumnSelection(requestedColumnOutput);
                }
            }
        }

        private class ChangeConsoleOutputColorsHandler : IEventHandler
        {
            private LogHandlerConsole _parent;

            public ChangeConsoleOutputColorsHandler(LogHandlerConsole console)
            {
                _parent = console;
            }

            /// <summary>
            /// Passes the arguments straight through; ChangeConsoleColors does the argument-count
            /// check.
            /// </summary>
            public void Handle(CoreLib.IInteropEnumerable args)
            {
                _parent.ChangeConsoleColors(args);
            }
        }

        private class DisableSessionConsoleLoggingEventHandler : IEventHandler
        {
            private LogHandlerConsole _parent;

            public DisableSessionConsoleLoggingEventHandler(LogHandlerConsole console)
            {
                _parent = console;
            }

            /// <summary>
            /// Convert.ToBoolean accepts "true" or "false" in any case. Other text throws, and the
            /// exception is written to the event log, leaving the flag unchanged. Calls with any
            /// argument count other than one are ignored.
            /// </summary>
            public void Handle(CoreLib.IInteropEnumerable args)
            {
                if (args.Count() == 1)
                {
                    string requestedLogging = args.Next().ToString();

                    try
                    {
                        bool disable = Convert.ToBoolean(requestedLogging);
                        _parent.TempDisable(disable);
                    }
                    catch (System.Exception e)
                    {
                        EventLogger logger = new EventLogger();
                        logger.LogEvent(
                            String.Format(
                                "Unable to read arguments to DisableSessionConsoleLogging Event: {0}",
                                e.Message),
                                "DORVODOR",
                                LogType.Error);
                    }
                }
            }
        }

        #endregion

        #region ILoadable Members

        /// <summary>
        /// Type.GetInterface matches the interface by name. The first successful call makes this
        /// instance the sole handler, loads the columns and registers the events; later calls on
        /// any instance return that first handler without reading configuration again.
        /// </summary>
        public object GetInstance( string configuration, string expectedInterface )
        {
            if (GetType().GetInterface(expectedInterface) == null)
            {
                throw new ArgumentException(
                    string.Format("Component doesn't implement this interface: {0}", expectedInterface));
            }

            if (_soleHandler == null)
            {
                _soleHandler = this;

                ServiceFactory factory = new ServiceFactoryClass();
                IConfigurationService configService = factory.GetService("config") as IConfigurationService;

                String selectColumns = configService.GetConfig("DefaultDORVODORProfile/log/Parameters/ConsoleLogging/ColumnSelection").GetValue("SelectColumns");
                try
                {
                    ProcessColumnSelection(selectColumns);
                }
                catch
                {
                    // On a bad selection the template stays at its default, and the stored text
                    // makes HandleMessage report the problem.
                    _badColumnsSelected = selectColumns;
                }
                

                //Register event handlers
                IEventService evt = factory.GetService("event") as IEventService;
                // Registered once and bound to the first instance, so the events always act on the
                // shared handler.
                evt.RegisterHandler(ChangeSessionLogConsoleColumns, new ChangeColumnFormattingHandler(this));
                evt.RegisterHandler(DisableSessionConsoleLogging, new DisableSessionConsoleLoggingEventHandler(this));
                evt.RegisterHandler(ChangeConsoleOutputColors, new ChangeConsoleOutputColorsHandler(this));
            }
            
            return _soleHandler;
        }

        #endregion
    }
}
