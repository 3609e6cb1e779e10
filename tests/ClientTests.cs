/*
 * xUnit tests that run the launcher through Stand.Run, or call its classes directly, on folders
 * made by Stand.Client and Stand.Folder. Each test then checks the files left on disk: the
 * diagnostics report, swapped icons and their backup, a refused damaged User.ini, rewritten ini
 * encodings, legacy module migration, the desktop shortcut and the running-game check. Every test
 * makes its own folder, except the shortcut test, which writes to the real desktop and deletes the
 * link in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace GhostSentinel.Tests
{
    /// <summary>
    /// What the launcher does to a client folder, on stand-in clients.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Turns raw file bytes into strings and back, so byte-level expectations can be written as
        /// string assertions.
        /// </summary>
        static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        [Fact]
        public void DiagnosticsKeepCrashLinesWithoutChat()
        {
            string root = Stand.Client();
            Assert.Equal(0, Stand.Run(Stand.Launcher, out string output, "--diagnostics", root));
            string report = Path.Combine(root, "GhostSentinel-diagnostics.txt");
            // Besides writing the report, the launcher records the report's path in
            // diagnostics-result.txt under Stand.Bin.
            Assert.Contains(report, File.ReadAllText(Path.Combine(Stand.Bin, "diagnostics-result.txt")));
            string text = File.ReadAllText(report);
            Assert.Contains("(08:24:22) Critical: ExRotation <- UNetworkHandler::Tick", text);
            Assert.Contains("ID:540", text);
            // The report must keep the crash line and the ID but leave out chat and ordinary
            // gameplay lines from the client logs.
            Assert.DoesNotContain("secret chat text", text);
            Assert.DoesNotContain("normal gameplay", text);
            Assert.Contains("system/Engine.dll: MISSING", text);
            Assert.Contains("system/NWindow.dll: MISSING", text);
            Assert.Contains("system/l2.bin: MISSING", text);
            // With no client files at all, Save must still write a report stating that l2.exe is
            // absent and no logs were found.
            string empty = Stand.Folder();
            LocalDiagnostics.Save(empty);
            text = File.ReadAllText(Path.Combine(empty, "GhostSentinel-diagnostics.txt"));
            Assert.Contains("system/l2.exe: нет", text);
            Assert.Contains("Журналы клиента (system/*.log) не найдены.", text);
        }

        [Fact]
        public void NumberedIconsSwitchOnAndOff()
        {
            string root = Stand.Client(), icon = Path.Combine(root, "SysTextures", "Icon.utx"), original = UpdateCore.Hash(icon);
            Assert.False(NumberedIcons.Enabled(root));
            Assert.Equal(0, Stand.Run(Stand.Launcher, out string output, "--numbered-icons-on", root));
            Assert.True(NumberedIcons.Enabled(root));
            // Switching on keeps the untouched icon file beside the original as ".ghost-original",
            // and switching off must restore the original hash.
            Assert.Equal(original, UpdateCore.Hash(icon + ".ghost-original"));
            Assert.Equal(0, Stand.Run(Stand.Launcher, out output, "--numbered-icons-off", root));
            Assert.Equal(original, UpdateCore.Hash(icon));
        }

        [Fact]
        public void DamagedEncryptedUserIniIsRefused()
        {
            string root = Stand.Client(), user = Path.Combine(root, "system", "User.ini");
            // Encodes the plain file with L2Ini413 and flips one bit at offset 100, so the result
            // no longer decodes correctly.
            byte[] damaged = L2Ini413.Encode(File.ReadAllBytes(user));
            damaged[100] ^= 0x40;
            File.WriteAllBytes(user, damaged);
            Assert.Throws<IOException>(() => MiddleButtonOptions.Load(root));
            Assert.Throws<IOException>(() => MiddleButtonOptions.Save(root, true));
            // Both calls must fail without writing, leaving the damaged bytes exactly as they
            // were.
            Assert.Equal(damaged, File.ReadAllBytes(user));
        }

        /// <summary>
        /// The install's SkillFx.ini and externder.ini settings and the settings dialog's saves
        /// keep a file without a byte order mark without one, and a legacy codepage byte for byte.
        /// </summary>
        [Fact]
        public void IniRewritesKeepTheFileEncoding()
        {
            string root = Stand.Client(), skill = Path.Combine(root, "system", "SkillFx.ini"), animation = Path.Combine(root, "system", "externder.ini");
            // The accented character is stored as a single byte and there is no byte order mark,
            // so any re-encoding would change the bytes checked below.
            File.WriteAllBytes(skill, Bytes.GetBytes("[Cfg]\r\n; r\u00e9glages\r\nAnimMaster=0\r\n"));
            File.WriteAllText(animation, "[SkillAnim]\r\nenabled=0\r\n");
            Assert.True(DivineProtectionSettings.Ensure(root));
            // StartsWith lets Ensure append lines after the existing ones, as long as AnimMaster
            // becomes 1 and the legacy byte survives.
            Assert.StartsWith("[Cfg]\r\n; r\u00e9glages\r\nAnimMaster=1\r\n", Bytes.GetString(File.ReadAllBytes(skill)));
            Assert.Equal("[SkillAnim]\r\nenabled=1\r\n", Bytes.GetString(File.ReadAllBytes(animation)));
            string preferences = Path.Combine(root, "system", "GhostSentinel-features.ini");
            FeaturePreferences.Save(root, FeaturePreferences.Defaults);
            // The second save rewrites an existing file, and it still must not add 0xEF, the first
            // byte of a UTF-8 byte order mark.
            FeaturePreferences.Save(root, FeaturePreferences.Defaults);
            Assert.NotEqual((byte)0xEF, File.ReadAllBytes(preferences)[0]);
        }

        [Fact]
        public void MigrationSetsAsideThenCommitsOrPutsBack()
        {
            string root = Stand.Folder(), system = Path.Combine(root, "system");
            Directory.CreateDirectory(system);
            File.WriteAllText(Path.Combine(system, "A.u.gsp"), "old A");
            File.WriteAllText(Path.Combine(system, "B.u.gsp"), "old B");
            string[] names = { "A.u.gsp", "B.u.gsp", "Missing.u.gsp" };
            // While the migration object is alive, the listed files are moved out of system, and a
            // name with no file is accepted.
            using (LegacyModuleMigration migration = LegacyModuleMigration.Prepare(root, names))
                Assert.False(File.Exists(Path.Combine(system, "A.u.gsp")));
            Assert.Equal("old A", File.ReadAllText(Path.Combine(system, "A.u.gsp")));
            Assert.Equal("old B", File.ReadAllText(Path.Combine(system, "B.u.gsp")));
            // Disposing without Commit restores both files and leaves nothing extra behind.
            Assert.Equal(2, Directory.GetFiles(system).Length);
            // After Commit, disposing no longer restores the files.
            using (LegacyModuleMigration migration = LegacyModuleMigration.Prepare(root, names)) migration.Commit();
            Assert.Empty(Directory.GetFiles(system));
        }

        [Fact]
        public void ShortcutNamesTheLauncherAndTheClient()
        {
            string root = Stand.Client(), link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GhostSentinel.lnk");
            FeatureShortcut.Create(root);
            try
            {
                string text = Bytes.GetString(File.ReadAllBytes(link));
                Assert.StartsWith(Bytes.GetString(new byte[] { 0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0 }), text);
                // The launcher path and the client argument are searched for as UTF-16 text, and
                // the path must end in a null character.
                Assert.Contains(Bytes.GetString(Encoding.Unicode.GetBytes(Stand.Loaded + "\0")), text);
                Assert.Contains(Bytes.GetString(Encoding.Unicode.GetBytes("--client \"" + root + "\"")), text);
            }
            finally { File.Delete(link); }
        }

        [Fact]
        public void GameRunningOnlyForARunningModule()
        {
            // The l2.exe from Stand.Client is not running, while the test process's own main
            // module is.
            Assert.False(GuardLauncher.GameRunning(Path.Combine(Stand.Client(), "system", "l2.exe")));
            using (Process self = Process.GetCurrentProcess()) Assert.True(GuardLauncher.GameRunning(self.MainModule.FileName));
        }
    }
}
