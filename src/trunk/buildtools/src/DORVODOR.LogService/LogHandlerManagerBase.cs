/*
 * Base for handler managers. The public Add, Remove and Log each call their abstract Impl method;
 * any exception is written to the event log with its message and then rethrown, so callers still
 * see it. LogImpl is internal, so only classes in this assembly can implement it.
 */
using System;
using Utility;

namespace DORVODOR.LogService
{
    public abstract class LogHandlerManagerBase: ILogHandlerManager
    {
        protected abstract void AddImpl(ILogHandler handler);
        protected abstract void RemoveImpl(ILogHandler handler);
        internal abstract void LogImpl(string logEntry, string category, LogLevel logLevel, LogType logType);

        //to comply with COM interface all exceptions should be trapped and logged
        public void Add( ILogHandler handler )
        {
            try
            {
                AddImpl(handler);
            }
            catch (System.Exception e)
            {
                EventLogger ev = new EventLogger();
                // An empty source string is passed, unlike the "DORVODOR" and "Logger" sources
                // used elsewhere.
                ev.LogEvent(e.Message, "", LogType.Error);
                throw;
            }
        }

        public void Remove( ILogHandler handler )
        {
            try
            {
                RemoveImpl( handler );
            }
            catch (System.Exception e)
            {
                EventLogger ev = new EventLogger();
                ev.LogEvent(e.Message, "", LogType.Error);
                throw;
            }
        }

        public void Log( string logEntry, string category, LogLevel logLevel, LogType logType )
        {
            try
            {
                LogImpl(logEntry, category, logLevel, logType);
            }
            catch (System.Exception e)
            {
                EventLogger ev = new EventLogger();
                ev.LogEvent(e.Message, "", LogType.Error);
                throw;
            }
        }
    }
}
