using System;
using System.IO;
using Xunit;

namespace GhostSentinel.Tests
{
    /// <summary>
    /// Against the stand-in licence server, which refuses every licence. These tests share the saved
    /// licence of this computer, so they run in one class, one after another.
    /// </summary>
    public class LicenceTests
    {
        static readonly string Saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GhostSentinel", "license.json");

        [Fact]
        public void ActivateShowsTheServersRefusalAndSavesNothing()
        {
            var refused = Assert.Throws<IOException>(() => LicenseClient.Activate(LicenseClient.FormatKey("gs-1234567890abcdef-1234567890abcdef")));
            Assert.Equal(Stand.Refusal, refused.Message);
            Assert.False(LicenseClient.HasSaved);
        }

        [Fact]
        public void KeyWithoutHexDigitFormatsEmpty()
        {
            Assert.Equal("", LicenseClient.FormatKey("ключ-xyz"));
            Assert.Equal("GS-12345678-90ABCDEF-12345678-90ABCDEF", LicenseClient.FormatKey("GS-12345678-90abcdef-12345678-90ABCDEF"));
        }

        /// <summary>
        /// Play begins behind the window's licence check: a licence saved here by hand is still
        /// refused by the server, so nothing is launched.
        /// </summary>
        [Fact]
        public void PlayEndsAtTheServersRefusal()
        {
            string root = Stand.Client();
            Directory.CreateDirectory(Path.GetDirectoryName(Saved));
            File.WriteAllText(Saved, "{\"key\":\"GS-12345678-90ABCDEF-12345678-90ABCDEF\",\"receipt\":\"\"}");
            try
            {
                var refused = Assert.Throws<IOException>(() => new UpdateCore(root, null, null).Play(null));
                Assert.Equal(Stand.Refusal, refused.Message);
                Assert.Equal(Stand.Refusal, GuardLauncher.LastError);
            }
            finally { File.Delete(Saved); }
        }

        [Fact]
        public void PlayAsksToRecoverAnUnfinishedUpdateFirst()
        {
            string root = Stand.Client();
            File.WriteAllText(Path.Combine(root, UpdateCore.Pending), "{}");
            var refused = Assert.Throws<IOException>(() => new UpdateCore(root, null, null).Play(null));
            Assert.Equal("Сначала восстановите прерванное обновление.", refused.Message);
        }
    }
}
