/*
 * Routes each log call to handlers by category. Every entry goes to the private handler with its
 * full category. A category starting "TPV." goes to the Debug list and one starting "Public." goes
 * to the Public list, each with the prefix stripped. Any other category that exactly matches a
 * list key goes to that list unchanged. Both lists start with the tpv handler, Add and Remove
 * change only the Public list, and all handlers in one call receive the same timestamp from
 * GetDateTime.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Utility;


namespace DORVODOR.LogService
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class LogHandlerManagerCustomer : LogHandlerManagerBase, ILogHandlerManager
    {
        public LogHandlerManagerCustomer( ILogHandler tpv, ILogHandler privat )
        {
            _tpvLogger = tpv;
            _privateLogger = privat;
            
            _hints2Loggers = new Dictionary<string, List<ILogHandler>>();
            _hints2Loggers[TPV_HINT] = new List<ILogHandler> {_tpvLogger};
            _hints2Loggers[PUBLIC_HINT] = new List<ILogHandler> { _tpvLogger };
        }

        private ILogHandler _tpvLogger;
        private ILogHandler _privateLogger;
        private Dictionary<string, List<ILogHandler>> _hints2Loggers;

        private static string PUBLIC_HINT = "Public";
        private static string TPV_HINT = "Debug";

        private static string PUBLIC_PREFIX = "Public.";
        private static string TPV_PREFIX = "TPV.";

        internal override void LogImpl(string logEntry, string Category, LogLevel LogLevel, LogType LogType)
        {
            DateTime dateTime = GetDateTime();

            // For example, "TPV.Net" reaches the private handler as "TPV.Net" and the Debug list
            // as "Net". A bare "Public" or "Debug" has no dot, so it falls to the key match and
            // keeps its name.
            bool IsTpv = Category.StartsWith(TPV_PREFIX);
            bool IsPublic = Category.StartsWith(PUBLIC_PREFIX);

            _privateLogger.HandleMessage( logEntry, Category, LogLevel, LogType, dateTime );
            if( IsTpv )
            {
                foreach( ILogHandler h in _hints2Loggers[TPV_HINT] )
                {
                    h.HandleMessage( logEntry, Category.Substring(TPV_PREFIX.Length), LogLevel, LogType, dateTime );
                }
            }
            else if( IsPublic )
            {
                foreach( ILogHandler h in _hints2Loggers[PUBLIC_HINT] )
                {
                    h.HandleMessage( logEntry, Category.Substring(PUBLIC_PREFIX.Length), LogLevel, LogType, dateTime);
                }
            }
            else if (_hints2Loggers.ContainsKey(Category))
            {
                foreach (ILogHandler h in _hints2Loggers[Category])
                {
                    h.HandleMessage(logEntry, Category, LogLevel, LogType, dateTime);
                }
            }
        }



        protected override void AddImpl(ILogHandler handler)
        {
            // No duplicate check: adding the same handler twice makes it receive each Public entry
            // twice.
            _hints2Loggers[PUBLIC_HINT].Add(handler);
        }


        protected override void RemoveImpl(ILogHandler handler)
        {
            // List.Remove drops only the first occurrence, so a handler added twice stays
            // registered once.
            if (_hints2Loggers[PUBLIC_HINT].Contains(handler))
            {
                _hints2Loggers[PUBLIC_HINT].Remove(handler);
            }
        }

        /// <summary>
        /// Virtual so that a subclass can supply a fixed time; LogImpl calls it once per entry.
        /// </summary>
        protected virtual DateTime GetDateTime()
        {
            return DateTime.Now;
        }

    }
}
