/*
 * Each test builds a fixture that enables only the console handler and starts a logger. It
 * captures what logging writes to standard output and error, then matches that text against
 * tab-separated columns in which the entry column is led by the bracketed process id. Columns come
 * from the configured selection or from the ChangeSessionLogConsoleColumns event, and
 * DisableSessionConsoleLogging switches the console off and on. The events go through the
 * process-wide event service that Fixture.Raise reaches, and Raise calls the handlers
 * synchronously, so a handler's exception surfaces in the test.
 */
using System;
using System.Text.RegularExpressions;
using DORVODOR.NetExceptions;
using Utility;
using Xunit;

namespace DORVODOR.LogService.Tests
{
    public class ConsoleHandlerTests
    {
        /// <summary>
        /// Fixture.Set walks this path one element at a time, so every element must exist in the
        /// shipped configuration; a missing one makes Set throw a NullReferenceException.
        /// </summary>
        private const string SelectColumns = "Parameters/ConsoleLogging/ColumnSelection/SelectColumns";

        [Fact]
        public void SelectColumns_PrintsTheChosenColumnsInTheirOrder()
        {
            // The value has a space after one comma. The expected output still has exactly the
            // three listed columns in that order, with the pid prefix at the start of the entry
            // column rather than the line.
            Fixture fixture = new Fixture("Console").Set(SelectColumns, "LogLevel, Category,LogEntry");

            string output = Fixture.Capture(() => fixture.Start("Cat").Log("hello", LogLevel.Info, LogType.User));

            Assert.Contains("Info\tCat\t" + Fixture.Pid + "hello" + Environment.NewLine, output);
        }

        [Fact]
        public void Entry_PrintsAsWrittenWhenItHoldsColumnNames()
        {
            Fixture fixture = new Fixture("Console");

            // The entry holds the words loglevel and category but must print unchanged, in the
            // default order: entry, category, level and type, then a further column after the
            // trailing tab.
            string output = Fixture.Capture(() => fixture.Start("Cat").Log("loglevel is category", LogLevel.Info, LogType.User));

            Assert.Contains(Fixture.Pid + "loglevel is category\tCat\tInfo\tUser\t", output);
        }

        [Fact]
        public void BadColumnInConfiguration_PrintsTheInvalidColumnsMessageInsteadOfTheEntry()
        {
            Fixture fixture = new Fixture("Console").Set(SelectColumns, "LogLevel,Colour");

            string output = Fixture.Capture(() => fixture.Start("Cat").Log("hello", LogLevel.Info, LogType.User));

            // Colour is not a column, so the invalid-columns message is expected exactly twice,
            // and the entry is not printed at all.
            Assert.Equal(2, Regex.Matches(output, "One or more columns selected were invalid\\(ConsoleLogger\\): LogLevel,Colour").Count);
            Assert.DoesNotContain("hello", output);
        }

        [Fact]
        public void Events_SwitchColumnsAndDisableThenResumeTheConsole()
        {
            // Start runs outside Capture, so only what the events and the three log calls produce
            // is compared.
            ILogger logger = new Fixture("Console").Start("Cat");

            string output = Fixture.Capture(() =>
            {
                // Event arguments are passed as strings. The new columns apply to entries logged
                // after the event, so the first entry prints only its entry and type.
                Fixture.Raise("ChangeSessionLogConsoleColumns", "LogEntry,LogType");
                logger.Log("first", LogLevel.Info, LogType.User);
                Fixture.Raise("DisableSessionConsoleLogging", "true");
                logger.Log("second", LogLevel.Info, LogType.User);
                Fixture.Raise("DisableSessionConsoleLogging", "false");
                logger.Log("third", LogLevel.Info, LogType.User);
            });

            Assert.Contains(Fixture.Pid + "first\tUser" + Environment.NewLine, output);
            Assert.DoesNotContain("second", output);
            Assert.Contains(Fixture.Pid + "third\tUser" + Environment.NewLine, output);
        }

        [Fact]
        public void Events_RefuseAnInvalidColumnAndAnUnreadableDisableValue()
        {
            ILogger logger = new Fixture("Console").Start("Cat");

            // An unknown column makes the handler throw out of Raise. An unreadable disable value
            // such as maybe is only reported on the console, and logging continues with the
            // default columns.
            Assert.Throws<DORVODORBadConsoleColumnsFormattingException>(() => Fixture.Raise("ChangeSessionLogConsoleColumns", "Colour"));
            string output = Fixture.Capture(() =>
            {
                Fixture.Raise("DisableSessionConsoleLogging", "maybe");
                logger.Log("still here", LogLevel.Info, LogType.User);
            });

            Assert.Contains("Unable to read arguments to DisableSessionConsoleLogging Event", output);
            Assert.Contains(Fixture.Pid + "still here\tCat\tInfo\tUser\t", output);
        }

        // HAF mode stays on for the rest of the process, as it does in the framework.
        [Fact]
        public void PublicEntries_PrintPlainlyUntilHafMode()
        {
            Fixture fixture = new Fixture("Console");
            ILogger logger = fixture.Start("Public");

            string output = Fixture.Capture(() =>
            {
                // Level None with the category Public prints as "Public: ", then the pid, then the
                // entry, with no other columns.
                logger.Log("shown", LogLevel.None, LogType.User);
                fixture.Service.EnableHAFMode();
                logger.Log("hidden", LogLevel.None, LogType.User);
            });

            Assert.Contains("Public: " + Fixture.Pid + "shown" + Environment.NewLine, output);
            Assert.DoesNotContain("hidden", output);
        }
    }
}
