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
        public void EncryptedStores_KeepEachEntryEncryptedUnderTheNextId()
        {
            Fixture fixture = new Fixture("TPV", "Internal");
            fixture.Start("Cat").Log("secret entry", LogLevel.Info, LogType.User);
            fixture.Service.GetLogger("Cat").Log("secret entry", LogLevel.Info, LogType.User);

            foreach (string name in new string[] { "tpvcore.dump", "intelevtoolscore.dump" })
            {
                Storage storage = new Storage(fixture.PathOf(name));
                Assert.Equal(new string[] { "0", "1" }, storage.StoredResources());
                byte[] stored = ((MemoryStream)storage.GetResourse("1")).ToArray();
                Assert.DoesNotContain("secret entry", Encoding.UTF8.GetString(stored));
            }
        }

        [Fact]
        public void EncryptedStore_SetsACorruptStoreAsideUnderTheNextFreeName()
        {
            Fixture fixture = new Fixture("TPV");
            File.WriteAllText(fixture.PathOf("tpvcore.dump"), "not an archive");
            File.WriteAllText(fixture.PathOf("tpvcore_Corrupt0000.dump"), "older");

            fixture.Start("Cat").Log("after", LogLevel.Info, LogType.User);

            Assert.Equal("not an archive", File.ReadAllText(fixture.PathOf("tpvcore_Corrupt0001.dump")));
            Assert.Equal(new string[] { "0" }, new Storage(fixture.PathOf("tpvcore.dump")).StoredResources());
        }
    }
}
