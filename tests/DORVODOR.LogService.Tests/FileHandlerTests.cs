/*
 * Covers the file handler and the FileNB handler. Names are built from the name template in the
 * fixture's directory. Lines are expected as the entry, category, level, type and date separated
 * by tabs, with the pid prefix on the entry. Because the handler instance is shared per process,
 * the tests rely on Fixture forgetting it so that each Start loads this test's configuration.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Utility;
using Xunit;

namespace DORVODOR.LogService.Tests
{
    public class FileHandlerTests
    {
        [Fact]
        public void FileHandler_AppendsEachLineToTodaysFileFromTheNameTemplate()
        {
            Fixture fixture = new Fixture("File");
            int created = 0;
            // InstanceCreated is a static event, so the counter is removed again before any other
            // test runs. The count expected at the end is 1, although the logger is taken twice
            // for Cat.
            LogHandlerFile.InstanceCreatedHandler count = (sender, e) => created++;
            LogHandlerFile.InstanceCreated += count;
            ILogger logger = fixture.Start("Cat");
            fixture.Service.GetLogger("Cat");
            LogHandlerFile.InstanceCreated -= count;

            logger.Log("one\r\ntwo", LogLevel.Info, LogType.User);

            string today = DateTime.Now.ToShortDateString();
            // The file name uses today's short date with any slashes turned into dots.
            string file = fixture.PathOf("DORVODOR_" + today.Replace("/", ".") + "_log.txt");
            Assert.Equal(file, ((LogHandlerFile)LogHandlerFile.GetInstance()).FileName);
            string[] lines = File.ReadAllLines(file);
            // The line break inside the entry splits it into two file lines. Only the first
            // carries the pid prefix, and both repeat the category, level and type columns.
            Assert.Equal(2, lines.Length);
            Assert.StartsWith(Fixture.Pid + "one\tCat\tInfo\tUser\t" + today + "\t", lines[0]);
            Assert.StartsWith("two\tCat\tInfo\tUser\t", lines[1]);
            Assert.Equal(1, created);

            ILogger lost = new Fixture("File").Set("Parameters/FileLogging/StorageDirectory", fixture.PathOf("missing")).Start("Cat");
            // The directory does not exist. Wait returns false on a timeout and throws if the log
            // call throws, so the call must return normally within ten seconds.
            Assert.True(Task.Run(() => lost.Log("lost", LogLevel.Info, LogType.User)).Wait(10000));
        }

        [Fact]
        public void FileHandler_SetsAnOversizedFileAsideAndFollowsTempSetLogFileLocation()
        {
            Fixture fixture = new Fixture("File").Set("Parameters/FileLogging/NameTemplate", "big.txt");
            // The size is 2048001 bytes. On load the file is expected to be renamed to a single
            // big.txt…bak file and started again empty.
            File.WriteAllBytes(fixture.PathOf("big.txt"), new byte[2048001]);
            ILogger logger = fixture.Start("Cat");

            Assert.Equal(0, new FileInfo(fixture.PathOf("big.txt")).Length);
            Assert.Single(Directory.GetFiles(fixture.Directory, "big.txt*.bak"));

            // After the event, entries go to moved.txt while big.txt stays empty.
            Fixture.Raise("TempSetLogFileLocation", fixture.PathOf("moved.txt"));
            logger.Log("there", LogLevel.Info, LogType.User);

            Assert.StartsWith(Fixture.Pid + "there\tCat\t", File.ReadAllText(fixture.PathOf("moved.txt")));
            Assert.Equal(0, new FileInfo(fixture.PathOf("big.txt")).Length);
        }

        [Fact]
        public void FileHandlerNB_WritesQueuedEntriesAfterTheHandlersAreLoadedAgain()
        {
            Fixture missing = new Fixture("FileNB");
            ILogger logger = missing.Set("Parameters/FileLogging/StorageDirectory", missing.PathOf("missing")).Start("Cat");
            string failures = Fixture.Capture(() =>
            {
                logger.Log("a\tb\nc", LogLevel.Info, LogType.User);
                Thread.Sleep(1000);
            });
            // Failures are reported on the captured console. The one-second sleep leaves room for
            // repeated attempts, so any count from 1 to 10 is accepted.
            Assert.InRange(Regex.Matches(failures, "FileLoggerNB failed").Count, 1, 10);

            Fixture fixture = new Fixture("FileNB").Set("Parameters/FileLogging/NameTemplate", "nb.txt");
            fixture.Start("Cat");
            // Loading the handlers again with a writable directory is what lets the entry that
            // failed earlier reach nb.txt.
            fixture.Service.GetLogger("Cat");

            // In the stored entry, the tab and newline appear as the escapes \t and \n, so the
            // entry stays one line with its columns intact.
            string expected = Fixture.Pid + "a\\tb\\nc\tCat\tInfo\tUser\t";
            // The write happens in the background, so the file is polled up to 100 times at 50 ms,
            // about five seconds in all. Read opens it with FileShare.ReadWrite, because the
            // handler may hold it open.
            for (int i = 0; i < 100 && !Fixture.Read(fixture.PathOf("nb.txt")).Contains(expected); i++)
            {
                Thread.Sleep(50);
            }
            Assert.StartsWith(expected, Fixture.Read(fixture.PathOf("nb.txt")));
        }
    }
}
