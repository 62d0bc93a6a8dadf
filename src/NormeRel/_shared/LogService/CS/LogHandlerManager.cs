/*
 * Keeps a set of log handlers and passes each logged message to all of them with one shared
 * timestamp. AddImpl and RemoveImpl change the set, and LogImpl delivers the message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Utility;

namespace DORVODOR.LogService
{    
    /// <summary>
    /// Summary description for LogHandlerManager
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class LogHandlerManager : LogHandlerManagerBase, ILogHandlerManager
    {
        /// <summary>
        /// Adding a handler that is already in the set does nothing, since a HashSet ignores
        /// duplicates.
        /// </summary>
        protected override void AddImpl(ILogHandler handler)
        {
        	_handlerList.Add(handler);
        }

        /// <summary>
        /// Throws ArgumentException for null, or for a handler that was never added.
        /// </summary>
        protected override void RemoveImpl(ILogHandler handler)
        {
            if(handler == null)
            {
                throw new ArgumentException("Null is not a valid value for Handler.", "handler");
            }

            if(!_handlerList.Contains(handler))
            {
                throw new ArgumentException("handler not found.", "handler");
            }

            _handlerList.Remove(handler);
        }

        private HashSet<ILogHandler> UnitTestGetHandlers()
        {
            HashSet<ILogHandler> retVal = new HashSet<ILogHandler>(_handlerList);

            return retVal;
        }

        /// <summary>
        /// DateTime.Now is read once, before the loop, so every handler records the same time. Set
        /// enumeration order is not defined, and an exception from one handler stops delivery to
        /// the rest.
        /// </summary>
        internal override void LogImpl(string logEntry, string category, LogLevel logLevel, LogType logType)
        {
            DateTime time = DateTime.Now;

            foreach (ILogHandler handler in _handlerList)
            {
                handler.HandleMessage(logEntry, category, logLevel, logType, time);
            }
        }
        
        private HashSet<ILogHandler> _handlerList = new HashSet<ILogHandler>();
    }
}
