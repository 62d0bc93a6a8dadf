/*
 * Writes log messages as tab-separated lines to one text file whose path comes from a configured
 * directory and a name template. GetInstance must run first. The first call becomes the
 * process-wide handler stored in _soleHandler. It reads StorageDirectory and NameTemplate from
 * configuration, builds the file name with size-based rotation, subscribes to an event that can
 * redirect output to another file, and raises InstanceCreated. HandleMessage then appends each
 * message under a lock, and rebuilds the file from the template if it has gone missing. The
 * template is split on underscores, and a whole token may be swapped for a new GUID, the current
 * date or the current time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Utility;
using DORVODOR.CoreLib;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace DORVODOR.LogService
{
    /// <summary>
    /// Summary description for LogHandlerFile
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogHandlerFile : ILogHandler, ILoadable
    {                
        /// <summary>
        /// Backing delegate for InstanceCreated. It is invoked only at the end of the GetInstance
        /// call that first sets _soleHandler.
        /// </summary>
        private static InstanceCreatedHandler _instanceCreated;
        public static event InstanceCreatedHandler InstanceCreated
        {
            // Synchronized on a static accessor locks on the type, so concurrent subscribers
            // cannot lose each other's delegate during the read-modify-write of += and -=.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _instanceCreated += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _instanceCreated -= value;
            }
        }

        /// <summary>
        /// Static, and shared with derived classes. Whichever instance first completes GetInstance
        /// is returned by every later GetInstance call, whatever configuration those calls pass.
        /// </summary>
        protected static ILogHandler _soleHandler = null;

        public delegate void InstanceCreatedHandler(object sender, EventArgs e);

        /// <summary>
        /// Defaults used until GetInstance loads configuration. BuildFileName expands environment
        /// variables in both the directory and the name, so "%temp%" becomes the value of the TEMP
        /// variable.
        /// </summary>
        protected string _storageDirectory = "%temp%";
        protected string _nameTemplate = "guid_date_metadatastrings_here.txt";
        /// <summary>
        /// Full path of the current log file. It stays empty until BuildFileName or the change-file
        /// event sets it.
        /// </summary>
        protected string _fileName = "";

        public string FileName
        {
            get
            {
                return _fileName;
            }
        }
        public static ILogHandler GetInstance()
        {
            return _soleHandler;
        }

        /// <summary>
        /// Appends one message. Each line of a multi-line entry becomes its own row with the same
        /// metadata. If the file cannot be opened after ten tries, the message is dropped without
        /// an exception.
        /// </summary>
        public virtual void HandleMessage(string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp)
        {
            lock (_fileName)
            {
                // Rebuilds the path without rotation when the file is missing, for example after
                // it was deleted. A template with a guid token then produces a new file name.
                if (!File.Exists(_fileName))
                {
                    BuildFileName(false);
                }

                FileStream fileStream = null;
                // Up to ten open attempts, 1 ms apart, and each failure is noted in the event log.
                // FileShare.ReadWrite lets other readers and writers keep the file open at the
                // same time.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        fileStream = File.Open(_fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(1);

                        EventLogger logger = new EventLogger();
                        logger.LogEvent("retrying log file open for log write...", "DORVODOR", LogType.User);
                    }   
                }

                if (fileStream != null)
                {
                    StreamWriter writer = null;

                    // FileMode.Open starts at offset 0, so the stream is moved to the end first;
                    // otherwise the new text would overwrite the start of the log.
                    fileStream.Seek(0, SeekOrigin.End);

                    while (true)
                    {
                        try
                        {

                            writer = new StreamWriter(fileStream);
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(1);

                            EventLogger logger = new EventLogger();
                            logger.LogEvent("retrying stream write open...", "DORVODOR", LogType.User);
                        }   
                    }
                    
                    // Pads minute, second and millisecond to two digits but leaves the hour
                    // unpadded. For example, 14:07:30.045 gives "14:07:30:45", 9:05:03.007 gives
                    // "9:05:03:07", and a millisecond of 123 stays "123".
                    string time = string.Format("{0}:{4}{1}:{5}{2}:{6}{3}",
                        dateTimeStamp.Hour,
                        dateTimeStamp.Minute,
                        dateTimeStamp.Second,
                        dateTimeStamp.Millisecond,
                        dateTimeStamp.Minute < 10 ? "0" : "",
                        dateTimeStamp.Second < 10 ? "0" : "",
                        dateTimeStamp.Millisecond < 10 ? "0" : "");

                    // Splitting on LF and trimming CR handles both Unix and Windows line endings.
                    // Tabs inside the text become four spaces so they cannot shift the columns:
                    // text, category, level, type, short date, time.
                    string[] lines = logEntry.Split('\n');
                    foreach (string line in lines)
                    {
                        writer.WriteLine(
                        string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                        line.Trim('\r').Replace("\t", "    "),
                        category,
                        logLevel,
                        logType,
                        dateTimeStamp.ToShortDateString(),
                        time));
                    }

                    // Closing the writer also closes the underlying FileStream, so the file handle
                    // is released before the lock is.
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Expands the name template. The template is split on '_', each token runs through all
        /// four replacers in list order, and the tokens are rejoined with '_'. A token changes only
        /// when it equals a keyword as a whole, ignoring case. So in
        /// "guid_date_metadatastrings_here.txt" the first two tokens change, while
        /// "metadatastrings" and "here.txt" stay as they are.
        /// </summary>
        private static class Replacer
        {
            static List<ITokenReplacer> replacers;

            static Replacer()
            {
                replacers = new List<ITokenReplacer>();
                replacers.Add(new MetaDataReplacer());
                replacers.Add(new GuidReplacer());
                replacers.Add(new DateReplacer());
                replacers.Add(new TimeReplacer());
            }
            public static string Replace(string input)
            {
                string[] tokens = input.Split('_');
                for (int i = 0; i < tokens.Length; i++)
                {
                    foreach (ITokenReplacer replacer in replacers)
                    {
                        tokens[i] = replacer.Replace(tokens[i]);
                    }
                }
                return string.Join("_", tokens);
            }

            #region ITokenReplacer Interface
            interface ITokenReplacer
            {
                string Replace(string input);
            }
            #endregion

            #region Guid Replacement
            class GuidReplacer : ITokenReplacer
            {
                #region ITokenReplacer Members

                public string Replace(string input)
                {
                    // Each call makes a fresh GUID, so every rebuild from a guid template names a
                    // different file.
                    if (string.Compare(input, "guid", true) == 0)
                    {
                        return Guid.NewGuid().ToString().Replace("{", "").Replace("}", "");
                    }
                    return input;
                }

                #endregion
            }
            #endregion
            #region Time Replacement
            class TimeReplacer : ITokenReplacer
            {
                #region ITokenReplacer Members

                public string Replace(string input)
                {
                    if (string.Compare(input, "time", true) == 0)
                    {
                        // Colons become dots because ':' cannot appear in Windows file names. The
                        // time text itself follows the current culture.
                        return DateTime.Now.ToShortTimeString().Replace(":", ".");
                    }
                    return input;
                }

                #endregion
            }
            #endregion
            #region Date Replacement
            class DateReplacer : ITokenReplacer
            {
                #region ITokenReplacer Members

                public string Replace(string input)
                {
                    if (string.Compare(input, "date", true) == 0)
                    {
                        // Only '/' is replaced. The short date follows the current culture, so
                        // other separators pass through unchanged.
                        return DateTime.Now.ToShortDateString().Replace("/", ".");
                    }
                    return input;
                }

                #endregion
            }
            #endregion
            #region MetaData Replacement
            class MetaDataReplacer : ITokenReplacer
            {
                #region ITokenReplacer Members

                /// <summary>
                /// Returns every token unchanged.
                /// </summary>
                public string Replace(string input)
                {
                    return input;
                }

                #endregion
            }
            #endregion
        }

        private static string ProcessTemplate(string template)
        {
            return Replacer.Replace(template);
        }

        /// <summary>
        /// Resolves the template into a full path and creates an empty file if none exists. With
        /// fileManagement set, a file larger than 2048000 bytes is renamed to its own path plus a
        /// GUID and ".bak", and an empty file takes its place. Any exception goes to the event log
        /// and is swallowed, so callers continue with whatever _fileName then holds.
        /// </summary>
        protected void BuildFileName(bool fileManagement)
        {
            try
            {
                string name = ProcessTemplate(_nameTemplate);

                _fileName = Path.Combine(
                    Environment.ExpandEnvironmentVariables(_storageDirectory),
                    Environment.ExpandEnvironmentVariables(name));

                if (!File.Exists(_fileName))
                {
                    File.CreateText(_fileName).Close();
                }

                if (fileManagement)
                {
                    FileInfo fileInfo = new FileInfo(_fileName);
                    if (fileInfo.Length > 2048000)
                    {
                        File.Move(_fileName, _fileName + Guid.NewGuid().ToString().Replace("{", "").Replace("}", "") + ".bak");
                        File.CreateText(_fileName).Close();
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger logger = new EventLogger();
                logger.LogEvent(string.Format("Unable to create file, could already be there: {0}", ex.Message), "DORVODOR", LogType.User);
            }
        }

        /// <summary>
        /// Event subscriber that points the handler at a file named by the caller. It acts only
        /// when there is exactly one argument, which the loop picks up as its last element. That
        /// value is used as a literal path, with no template or environment-variable expansion, and
        /// the file is created if missing.
        /// </summary>
        private class ChangeLogFileEventHandler : IEventHandler
        {
            public static string ChangeLogFileNameEvent = "TempSetLogFileLocation";

            private LogHandlerFile _logHandlerFile;

            public ChangeLogFileEventHandler(LogHandlerFile logHandler)
            {
                _logHandlerFile = logHandler;
            }

            #region IEventHandler Members

            public void Handle(IInteropEnumerable args)
            {
                if (args.Count() == 1)
                {
                    string filename = "";
                    foreach (string name in args)
                    {
                        filename = name;
                    }

                    lock (_logHandlerFile._fileName)
                    {
                        _logHandlerFile._fileName = filename;
                        if (!File.Exists(_logHandlerFile._fileName))
                        {
                            File.CreateText(_logHandlerFile._fileName).Close();
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Loader entry point. It throws ArgumentException if this type lacks the named interface.
        /// Otherwise the first successful call sets up the shared handler, and every call returns
        /// that handler. Configuration values must be read before BuildFileName(true) so that the
        /// path is built from them.
        /// </summary>
        public virtual object GetInstance(string configuration, string expectedInterface)
        {
            // GetInterface matches by interface name, so expectedInterface is a name such as
            // "ILogHandler", not a type.
            if (GetType().GetInterface(expectedInterface) == null)
            {
                throw new ArgumentException(
                    string.Format("Component doesn't implement this interface: {0}", expectedInterface));
            }

            if (_soleHandler == null)
            {
                _soleHandler = this;

                ServiceFactory factory = new ServiceFactoryClass();
                IEventService eventService = factory.GetService("event") as IEventService;

                eventService.RegisterHandler(
                    ChangeLogFileEventHandler.ChangeLogFileNameEvent,
                    new ChangeLogFileEventHandler(this));

                IConfigurationService configurationService = factory.GetService("config") as IConfigurationService;

                IConfig cfg = configurationService.GetConfig(configuration);
                _storageDirectory = cfg.GetValue("StorageDirectory");
                _nameTemplate = cfg.GetValue("NameTemplate");

                BuildFileName(true);

                // Subscribers are notified only on the initializing call. Later calls skip this
                // whole block.
                if (_instanceCreated != null)
                {
                    _instanceCreated(this, new EventArgs());
                }
            }

            return _soleHandler;
        }
    }
}
