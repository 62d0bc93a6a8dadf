/*
 * Turns on the console handler's filter through the configuration and checks which entries still
 * reach the console. The first test limits levels and categories. The second combines level, type
 * and entry filters, and each entry must pass every filter that is switched on.
 */
using Utility;
using Xunit;

namespace DORVODOR.LogService.Tests
{
    public class FilterTests
    {
        [Fact]
        public void Filter_PassesOnlyTheListedLevelsAndMatchingCategories()
        {
            // Only Info and Error pass. The category must match ^Ca, so Cat passes and Dog is
            // dropped even at Info.
            Fixture fixture = new Fixture("Console")
                .Set("Handlers/Console/Filter/Enabled", "true")
                .Set("Handlers/Console/Filter/FilterLogLevel", "true")
                .Set("Handlers/Console/Filter/LogLevelFilter", "Info,Error")
                .Set("Handlers/Console/Filter/FilterCategory", "true")
                .Set("Handlers/Console/Filter/CategoryFilter", "^Ca");
            ILogger cat = fixture.Start("Cat");
            // Dog comes from the same configured service as Cat, so the only difference between
            // them is the category.
            ILogger dog = fixture.Service.GetLogger("Dog");

            string output = Fixture.Capture(() =>
            {
                cat.Log("info", LogLevel.Info, LogType.User);
                cat.Log("debug", LogLevel.Debug, LogType.User);
                cat.Log("error", LogLevel.Error, LogType.User);
                dog.Log("dog", LogLevel.Info, LogType.User);
            });

            Assert.Contains(Fixture.Pid + "info\t", output);
            Assert.Contains(Fixture.Pid + "error\t", output);
            Assert.DoesNotContain("debug", output);
            Assert.DoesNotContain("dog", output);
        }

        [Fact]
        public void Filter_AllPassesTheLevelsAndTypesItListsAndEntriesMustMatch()
        {
            // LogLevelFilter and LogTypeFilter keep their shipped values. The entry must contain
            // keep, so drop user fails on its text alone.
            Fixture fixture = new Fixture("Console")
                .Set("Handlers/Console/Filter/Enabled", "true")
                .Set("Handlers/Console/Filter/FilterLogLevel", "true")
                .Set("Handlers/Console/Filter/FilterLogType", "true")
                .Set("Handlers/Console/Filter/FilterLogEntry", "true")
                .Set("Handlers/Console/Filter/LogEntryFilter", "keep");
            ILogger logger = fixture.Start("Cat");

            string output = Fixture.Capture(() =>
            {
                logger.Log("keep system", LogLevel.Info, LogType.System);
                logger.Log("keep error", LogLevel.Info, LogType.Error);
                logger.Log("drop user", LogLevel.Info, LogType.User);
                logger.QuickLog("keep quick");
            });

            Assert.Contains(Fixture.Pid + "keep system\t", output);
            // QuickLog logs at level None, as the expected columns show, and still passes the
            // level and type filters.
            Assert.Contains(Fixture.Pid + "keep quick\tCat\tNone\t", output);
            // Info with System passes, but the same level with Error is expected to be dropped,
            // which can only come from the type filter.
            Assert.DoesNotContain("keep error", output);
            Assert.DoesNotContain("drop user", output);
        }
    }
}
