/*
 * Runs the launcher and TacticalOptionsTest as separate processes through Stand.Run. Each test
 * then checks the exit code, the result files under Stand.Bin, the written pictures or the console
 * output.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GhostSentinel.Tests
{
    /// <summary>
    /// The programs as a user starts them: the launcher's command-line jobs and TacticalOptionsTest.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesEveryStep()
        {
            Assert.Equal(0, Stand.Run(Stand.Launcher, out string output, "--self-test"));
            // Only these five lines are required, and other lines in the results file are not
            // inspected.
            string[] results = File.ReadAllLines(Path.Combine(Stand.Bin, "test-results.txt"));
            Assert.Contains("PASS: key normalization preserved", results);
            Assert.Contains("PASS: slow clock explained without weakening ticket check", results);
            Assert.Contains("PASS: atomic launcher replacement retains recovery backup", results);
            Assert.Contains("PASS: Olympiad patch paths supported", results);
            Assert.Contains("PASS: production forbids d3d9 modification", results);
        }

        [Fact]
        public void VerifyOnlyFailsWithoutSignedList()
        {
            string root = Stand.Client();
            // Exit code 21 is expected, and the result file must contain exactly this one line
            // with nothing added.
            Assert.Equal(21, Stand.Run(Stand.Launcher, out string output, "--verify-only", root));
            Assert.Equal("FAIL: Подписанный список защищённого патча отсутствует.", File.ReadAllText(Path.Combine(Stand.Bin, "verify-result.txt")));
        }

        [Fact]
        public void PreviewsWritePictures()
        {
            string folder = Stand.Folder();
            foreach (string option in new[] { "--preview", "--settings-preview-en", "--guide-preview" })
            {
                // Each option gets its own output file named after it, in a fresh folder.
                string picture = Path.Combine(folder, option + ".png");
                Assert.Equal(0, Stand.Run(Stand.Launcher, out string output, option, picture));
                // Only the first four bytes are compared, so the picture's content is not checked.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(picture).Take(4));
            }
        }

        [Fact]
        public void TacticalOptionsTestRefusesAForeignTemplate()
        {
            string folder = Stand.Folder(), template = Path.Combine(folder, "Interface.xdat");
            // A template of 3,300,000 zero bytes is not one the tool accepts, so it must exit with
            // 1 and print the 60 px message.
            File.WriteAllBytes(template, new byte[3300000]);
            Assert.Equal(1, Stand.Run(Path.Combine(Stand.Bin, "TacticalOptionsTest.exe"), out string output, Path.Combine(folder, "fixture"), template));
            Assert.Contains("A fresh install must default to 60 px", output);
        }
    }
}
