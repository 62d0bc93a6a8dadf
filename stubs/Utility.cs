// Stand-in for the DORVODOR framework's Utility part, which is not in this repository: the log enums and
// interfaces that the logging service implements, EventLogger (the Windows event log; here one line on
// standard error) and ComponentLoader (creates a configured component from its load information).
using System;

namespace Utility
{
    public enum LogLevel
    {
        None,
        Info,
        Debug,
        Error
    }

    public enum LogType
    {
        System,
        User,
        Undefined,
        Error,
        SuperSevereError
    }

    public interface ILogHandler
    {
        void HandleMessage(string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp);
    }

    public interface ILoadable
    {
        object GetInstance(string configuration, string expectedInterface);
    }

    public interface ILogHandlerManager
    {
        void Add(ILogHandler handler);
        void Remove(ILogHandler handler);
        void Log(string logEntry, string category, LogLevel logLevel, LogType logType);
    }

    public interface ILogger
    {
        LogLevel DefaultLogLevel { get; set; }
        LogType DefaultLogType { get; set; }
        ILogHandlerManager GetHandlerManager();
        void Log(string logEntry, LogLevel logLevel, LogType logType);
        void QuickLog(string logEntry);
    }

    public interface ILoggingService
    {
        ILogger GetLogger(string category);
    }

    public class EventLogger
    {
        public void LogEvent(string message, string source, LogType logType)
        {
            Console.Error.WriteLine(String.Format("{0}: {1}: {2}", source, logType, message));
        }
    }

    public class ComponentLoader
    {
        // loadInformation: "<assembly-qualified type name>;<configuration path>;<expected interface name>"
        public object Load(string loadInformation)
        {
            string[] parts = loadInformation.Split(';');
            object component = Activator.CreateInstance(Type.GetType(parts[0].Trim(), true));
            return ((ILoadable)component).GetInstance(parts[1].Trim(), parts[2].Trim());
        }
    }
}
