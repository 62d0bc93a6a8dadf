/*
 * Checks the service end to end. A configured logger writes through the console handler, and
 * loading announces the logger's handler manager on the logger_setup event.
 */
using System;
using System.Collections.Generic;
using DORVODOR.CoreLib;
using Utility;
using Xunit;

namespace DORVODOR.LogService.Tests
{
    public class LoggingServiceTests
    {
        private class SetupRecorder : IEventHandler
        {
            /// <summary>
            /// Records the first argument of each logger_setup event it is given.
            /// </summary>
            public List<object> Managers = new List<object>();

            public void Handle(IInteropEnumerable args)
            {
                Managers.Add(args.Next());
            }
        }

        [Fact]
        public void GetLogger_LogsThroughTheConfiguredConsoleHandlerAndAnnouncesItsManager()
        {
            Fixture fixture = new Fixture("Console");
            SetupRecorder setup = new SetupRecorder();
            ((IEventService)new ServiceFactoryClass().GetService("event")).RegisterHandler("logger_setup", setup);
            ILogger logger = null;

            string output = Fixture.Capture(() =>
            {
                logger = fixture.Start("Cat");
                logger.Log("hello", LogLevel.Info, LogType.User);
            });

            Assert.Contains(Fixture.Pid + "hello\tCat\tInfo\tUser\t", output);
            Assert.Same(logger.GetHandlerManager(), setup.Managers[setup.Managers.Count - 1]);
        }

        [Fact]
        public void DispatchFromConfig_RefusesAnInterfaceTheServiceDoesNotImplement()
        {
            // ILogHandler is an interface the service itself doesn't implement. A null config is
            // enough to reach the expected ArgumentException.
            Assert.Throws<ArgumentException>(() => new LoggingService().DispatchFromConfig(null, "ILogHandler"));
        }
    }
}
