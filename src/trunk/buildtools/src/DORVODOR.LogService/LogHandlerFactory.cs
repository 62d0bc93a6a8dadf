/*
 * Builds log handlers from configuration. A handler is loaded only when its "Enabled" value is
 * true, by passing its "LoadInformation" string to ComponentLoader. It is wrapped in a
 * LogHandlerFilter when its "Filter" sub-config is enabled. A load failure is written to the event
 * log as a SuperSevereError and yields null, which GetLogHandlerManager skips.
 */
using System;
using Microsoft.Win32;

namespace DORVODOR.LogService
{
    using Utility;
    
    internal static class LogHandlerFactory
    {
        static private string _assemblyRepository = "";

        static public ILogHandler GetHandler( DORVODOR.CoreLib.IConfig handlerConfiguration )
        {
            ILogHandler returnHandler = null;

            // Convert.ToBoolean reads "true" or "false" in any case and treats null as false.
            // Other text throws, and that exception is not caught here.
            if( Convert.ToBoolean(handlerConfiguration.GetValue( "Enabled" )) )
            {
                string loadInfo = handlerConfiguration.GetValue( "LoadInformation" );
                returnHandler = LoadHandler(loadInfo, handlerConfiguration);
            }
            return returnHandler;
        }
    
        static public void Initialize( string assemblyRepository )
        {
            _assemblyRepository = assemblyRepository;
        }

        private static ILogHandler LoadHandler( string loadInformation, DORVODOR.CoreLib.IConfig handlerConfiguration )
        {
            Utility.ComponentLoader cLoader = new ComponentLoader();
            ILogHandler loadedLogHandler = null;

            try
            {
                // The "as" cast turns a loaded object that is not an ILogHandler into null without
                // an error.
                loadedLogHandler = cLoader.Load(loadInformation) as ILogHandler;
            }
            catch (System.Exception e)
            {
                Utility.EventLogger logger = new Utility.EventLogger();
                logger.LogEvent(
                    String.Format(
                        "Unable to load handler with information: {0}.  Error: {1}", loadInformation, e.Message), 
                    "DORVODOR", 
                    LogType.SuperSevereError);
            }
            
            if (loadedLogHandler != null)   // we have loaded it.
            {
                DORVODOR.CoreLib.IConfig FilterConfig = handlerConfiguration.GetSubConfig("Filter");
                if (Convert.ToBoolean(FilterConfig.GetValue("Enabled")))
                {
                    // The filter is initialised from the same "Filter" sub-config and replaces the
                    // handler, so callers receive the wrapper.
                    LogHandlerFilter FilterHandler = new LogHandlerFilter(loadedLogHandler);

                    FilterHandler.Initialize(FilterConfig);
                    loadedLogHandler = FilterHandler;
                }
            }

            return loadedLogHandler;
        }

    }
}
