/*
 * Checks the handler managers directly with LogHandlerMock, which records the last entry,
 * category, level and type it receives. It also checks a mock loaded through the configuration and
 * NullLogger, which accepts calls but has no manager.
 */
using System;
using System.Linq;
using Utility;
using Xunit;

namespace DORVODOR.LogService.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void LogHandlerManager_HandsEntriesToAddedHandlersAndRefusesUnknownRemovals()
        {
            // No handler is enabled, so the mock added here is the only one that receives entries.
            ILogger logger = new Fixture().Start("Cat");
            ILogHandlerManager manager = logger.GetHandlerManager();
            LogHandlerMock added = new LogHandlerMock();
            manager.Add(added);

            logger.Log("hello", LogLevel.Info, LogType.User);
            string output = Fixture.Capture(() =>
            {
                // Removing null or a handler that was never added throws ArgumentException and
                // also writes "handler not found." to the console.
                Assert.Throws<ArgumentException>(() => manager.Remove(null));
                Assert.Throws<ArgumentException>(() => manager.Remove(new LogHandlerMock()));
            });
            manager.Remove(added);
            logger.Log("gone", LogLevel.Info, LogType.User);

            // The mock still holds hello with the pid prefix, which shows that gone did not reach
            // it after the removal.
            Assert.Equal(Fixture.Pid + "hello", added.ActualLogEntry);
            Assert.Contains("handler not found.", output);
        }

        [Fact]
        public void LogHandlerManagerCustomer_RoutesByCategoryPrefix()
        {
            LogHandlerMock tpv = new LogHandlerMock();
            LogHandlerMock privat = new LogHandlerMock();
            LogHandlerMock added = new LogHandlerMock();
            LogHandlerManagerCustomer manager = new LogHandlerManagerCustomer(tpv, privat);
            manager.Add(added);

            manager.Log("a", "TPV.x", LogLevel.Info, LogType.User);
            // A TPV. category goes whole to the private handler. The TPV handler gets it with the
            // prefix stripped, and the added handler's category is expected to stay empty.
            Assert.Equal("TPV.x", privat.ActualCategory);
            Assert.Equal("x", tpv.ActualCategory);
            Assert.Equal("", added.ActualCategory);

            manager.Log("b", "Public.y", LogLevel.Info, LogType.User);
            // For Public.y, both the TPV handler and the added handler get the category without
            // its prefix.
            Assert.Equal("y", tpv.ActualCategory);
            Assert.Equal("y", added.ActualCategory);

            manager.Log("c", "Debug", LogLevel.Info, LogType.User);
            // A category without a prefix reaches the TPV handler unchanged. The added handler
            // still holds b, so it did not get this entry.
            Assert.Equal("Debug", tpv.ActualCategory);
            Assert.Equal("b", added.ActualLogEntry);

            manager.Remove(added);
            manager.Log("d", "Public.z", LogLevel.Info, LogType.User);
            // After the removal, a Public entry still reaches the private handler but no longer
            // reaches the added one.
            Assert.Equal("d", privat.ActualLogEntry);
            Assert.Equal("b", added.ActualLogEntry);
        }

        [Fact]
        public void LogHandlerMock_LoadsThroughTheConfigurationAndRecordsTheLastEntry()
        {
            ILogger logger = new Fixture("Mock").Start("Cat");

            logger.Log("hello", LogLevel.Debug, LogType.Undefined);

            // Single requires exactly one handler, the mock enabled by the fixture. The entry is
            // recorded with the pid prefix, and the category, level and type are recorded as
            // given.
            LogHandlerMock mock = (LogHandlerMock)Fixture.Handlers(logger).Single();
            Assert.Equal(
                new object[] { Fixture.Pid + "hello", "Cat", LogLevel.Debug, LogType.Undefined },
                new object[] { mock.ActualLogEntry, mock.ActualCategory, mock.ActualLogLevel, mock.ActualLogType });
        }

        [Fact]
        public void NullLogger_TakesEveryCallAndHandsNothingOn()
        {
            ILogger logger = new NullLogger();

            logger.Log("hello", LogLevel.Info, LogType.User);
            logger.QuickLog("hello");

            // NullLogger accepts both kinds of log call without throwing, and it has no manager to
            // return.
            Assert.Null(logger.GetHandlerManager());
        }
    }
}
