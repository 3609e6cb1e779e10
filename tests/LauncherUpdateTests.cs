using System.IO;
using Xunit;

namespace GhostSentinel.Tests
{
    public class LauncherUpdateTests
    {
        /// <summary>
        /// The stand-in offers 99.0.0 and, started with --corrupt, serves a binary whose hash
        /// differs from the signed one.
        /// </summary>
        [Fact]
        public void PrepareRefusesABinaryThatDiffersFromTheSignedOne()
        {
            string before = UpdateCore.Hash(Stand.Loaded);
            var refused = Assert.Throws<IOException>(() => LauncherUpdate.Prepare());
            Assert.Equal("Загруженный лаунчер не совпадает с подписанным выпуском. Лаунчер не заменён.", refused.Message);
            Assert.Equal(before, UpdateCore.Hash(Stand.Loaded));
            Assert.False(File.Exists(Path.ChangeExtension(Stand.Loaded, ".staged.exe")));
        }
    }
}
