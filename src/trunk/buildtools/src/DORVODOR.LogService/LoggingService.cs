/*
 * COM-visible service that hands out loggers. Configure stores the log configuration and fetches
 * the event service. Each GetLogger call builds a new manager through GetLogHandlerManager,
 * loading a handler for every enabled sub-config, raises "logger_setup" with that manager, and
 * returns a Logger bound to it and the requested category. DispatchFromConfig checks the interface
 * name and then configures. The HAF flag is static and is read by the console handler.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace DORVODOR.LogService
{
using DORVODOR.CoreLib;
using Utility; 

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ProgId("DORVODOR.LoggingService")]
    [System.Runtime.InteropServices.Guid("67EFD121-C8AE-4445-AD10-B475042C614A")]
    public class LoggingService : DORVODOR.CoreLib.Service, ILoggingService, IDispatcher
    {

        /// <summary>
        /// Backed by a static field, so it applies to every service instance. Only EnableHAFMode
        /// sets it, and nothing here clears it.
        /// </summary>
        internal static bool underHAFAutomation
        {
            get
            {
                return _underHAFAutomation;
            }
        }

        // -------------- API  BEGIN --------------
        public ILogger GetLogger( string category )
        {
            // Any failure, including one while building the manager, is written to the event log
            // and rethrown.
            try
            {
                Logger l = new Logger( category);
                l.Initialize(GetLogHandlerManager());
                return l;
            }
            catch( System.Exception e )
            {
                EventLogger ev = new EventLogger();
                ev.LogEvent( e.Message, "", LogType.Error );
                throw;
            }
        }
        // -------------- API  END --------------

        
        // --------------INTERNAL  BEGIN --------------
        public override void Configure( string cfgstr )
        {
            ServiceFactory sfactory = new ServiceFactoryClass();
            IConfigurationService configService = sfactory.GetService("config") as IConfigurationService;
            Configure(configService.GetConfig(cfgstr));
        }

        /// <summary>
        /// The event service is fetched only once; later calls replace the configuration but keep
        /// the same event service.
        /// </summary>
        private void Configure( DORVODOR.CoreLib.IConfig cfg )
        {
            ServiceFactory sfactory = new ServiceFactoryClass();
            _config = cfg;

            if( _eventService == null )
            {
                _eventService = sfactory.GetService( "event" ) as IEventService;
            }
        }

        private void UnitTestSetConfig(DORVODOR.CoreLib.IConfig config)
        {
            _config = config;
        }

        private LogHandlerManagerBase GetLogHandlerManager()
        {
            // A fresh manager is made on every call, so each logger gets the handlers loaded again
            // through LogHandlerFactory. _config must already be set by Configure or
            // DispatchFromConfig.
            LogHandlerManagerBase manager = new LogHandlerManager();
            foreach( string key in _config.GetSubConfigKeys() )
            {
                DORVODOR.CoreLib.IConfig handlerConfig = _config.GetSubConfig( key );
                ILogHandler handler = LogHandlerFactory.GetHandler( handlerConfig );
                if( handler != null )
                {
                    // We store a list of the currently loaded handlers incase someone wants to know. 
                    manager.Add( handler );
                }
            }
            // Notify event subscribers that the logManager has been instantiated and ready for logging.
            if( _eventService == null )
            {
                ServiceFactory sfactory = new ServiceFactoryClass();
                _eventService = sfactory.GetService( "event" ) as IEventService;
            }

            // The manager is sent as the only argument of the event, so subscribers can add
            // handlers before it is returned.
            _eventService.Raise( "logger_setup"
            , new InteropEnumerable
                ( new object []
                        {
                            manager
                        }
                )
            );
            return manager;
        }


        public void EnableHAFMode()
        {
            _underHAFAutomation = true;
        }

        static private bool _underHAFAutomation = false;
        private DORVODOR.CoreLib.IConfig         _config;
        private IEventService       _eventService;

        /// <summary>
        /// Compares simple interface names (Type.Name), not namespace-qualified ones, so
        /// "ILoggingService" passes. A null or empty name skips the check. A mismatch throws before
        /// any configuration changes.
        /// </summary>
        public object DispatchFromConfig(DORVODOR.CoreLib.IConfig cfg, string expected_interface)
        {
            if (!String.IsNullOrEmpty(expected_interface))
            {
                Type[] interfaces_basic = this.GetType().GetInterfaces();
                bool found = false;

                foreach (Type t in interfaces_basic)
                { 
                    if (t.Name == expected_interface)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    throw new System.ArgumentException("The class does not implement the expected interface.");
                }
            }
            Configure(cfg);
            return this;
        }

        // --------------INTERNAL  END --------------
    }
}
