/*
 * Enables the TPV and Internal handlers and checks the zip stores tpvcore.dump and
 * intelevtoolscore.dump in the fixture's directory. The stores are read back through the
 * CompressedStorage stub, whose entries are named by number.
 */
using System.IO;
using System.Text;
using Utility;
using Xunit;
using Storage = DORVODOR.CompressedStorage.CompressedStorage;

namespace DORVODOR.LogService.Tests
{
    public class EncryptedHandlerTests
    {
        [Fact]
        public void EncryptedStores_KeepEachEntryEncryptedAfterTheHighestStoredId()
        {
            Fixture fixture = new Fixture("TPV", "Internal");
            string[] names = new string[] { "tpvcore.dump", "intelevtoolscore.dump" };
            foreach (string name in names)
            {
                // Seeding each store with an entry named 7 means the logged entry is expected
                // under 8, one above the highest stored id.
                new Storage(fixture.PathOf(name)).SaveResource("7", new MemoryStream(new byte[] { 7 }));
            }

            fixture.Start("Cat").Log("secret entry", LogLevel.Info, LogType.User);

            foreach (string name in names)
            {
                Storage storage = new Storage(fixture.PathOf(name));
                Assert.Equal(new string[] { "7", "8" }, storage.StoredResources());
                byte[] stored = ((MemoryStream)storage.GetResourse("8")).ToArray();
                // The stub generates fresh RSA keys in each process, so the test can only check
                // that the plain text is absent, not decrypt the entry.
                Assert.DoesNotContain("secret entry", Encoding.UTF8.GetString(stored));
            }
        }

        [Fact]
        public void EncryptedStore_SetsACorruptStoreAsideUnderTheNextFreeName()
        {
            Fixture fixture = new Fixture("TPV");
            // Corrupt0000 is already taken, so the unreadable store is expected to move to
            // Corrupt0001, and a fresh store starts again with an entry named 0.
            File.WriteAllText(fixture.PathOf("tpvcore.dump"), "not an archive");
            File.WriteAllText(fixture.PathOf("tpvcore_Corrupt0000.dump"), "older");

            fixture.Start("Cat").Log("after", LogLevel.Info, LogType.User);

            Assert.Equal("not an archive", File.ReadAllText(fixture.PathOf("tpvcore_Corrupt0001.dump")));
            Assert.Equal(new string[] { "0" }, new Storage(fixture.PathOf("tpvcore.dump")).StoredResources());
        }
    }
}
