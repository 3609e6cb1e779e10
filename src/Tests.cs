/*
 * Runs the launcher's self-checks in one pass and stops at the first failure. Assert throws when
 * its condition is false and otherwise records a PASS line; Reject passes only when its action
 * throws. Entry and Archive build a fake client, a source tree and a feed of per-file zip archives
 * that a manifest describes for UpdateCore. The update steps share one client folder and depend on
 * order, since each leaves files, markers and the feed as the next step expects. Results reach
 * test-results.txt only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GhostSentinel {
    internal static class Tests {
        /// <summary>
        /// A failure throws before anything is recorded, so results only ever holds PASS lines.
        /// </summary>
        static void Assert(bool v, string name) { if (!v) throw new Exception("FAIL: " + name); results.Add("PASS: " + name); }
        /// <summary>
        /// Any exception type counts as a rejection; an action that returns normally is reported as
        /// a failure through Assert.
        /// </summary>
        static void Reject(Action a, string name) { bool rejected = false; try { a(); } catch { rejected = true; } Assert(rejected, name); }
        static FileEntry Entry(string root, string name, string content) {
            string p = UpdateCore.Safe(root, name); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, content);
            // The hash and length describe the content just written; calling Entry again with new
            // content changes the file but not any entry returned earlier.
            return new FileEntry { file = name, sha256 = UpdateCore.Hash(p), bytes = new FileInfo(p).Length };
        }
        static void Archive(string feed, string source, FileEntry f) {
            // The archive path includes the payload hash, so different versions of one file get
            // separate archives.
            f.download = new DownloadInfo { name = "files/" + f.sha256 + "/" + f.file + ".zip" };
            string p = UpdateCore.Safe(feed, f.download.name); Directory.CreateDirectory(Path.GetDirectoryName(p));
            // The zip holds one entry named after the manifest path, taken from the source tree.
            using (ZipArchive a = ZipFile.Open(p, ZipArchiveMode.Create)) a.CreateEntryFromFile(UpdateCore.Safe(source, f.file), f.file, CompressionLevel.Optimal);
            // These are the zip's own size and hash, kept apart from the payload's sha256 and
            // bytes.
            f.download.bytes = new FileInfo(p).Length; f.download.sha256 = UpdateCore.Hash(p);
        }
        /// <summary>
        /// Static, so results build up for the whole process.
        /// </summary>
        static List<string> results = new List<string>();
        public static int Run() {
            // Timestamped Critical lines and History lines are kept; an ordinary Log line is not.
            Assert(LocalDiagnostics.IsDiagnosticLine("(08:24:22) Critical: ExRotation <- UNetworkHandler::Tick") &&
                LocalDiagnostics.IsDiagnosticLine("History: UObject::execClassContext") &&
                !LocalDiagnostics.IsDiagnosticLine("(08:24:22) Log: normal gameplay"), "timestamped crash lines retained without normal chat");
            string rawChat = "History: XMLUIManager::ExecuteUIEvent <+ ID:540, param=Type=2 Msg=secret chat text <- SayPacket2";
            // Clean must keep the event ID and packet name but drop the chat text between them.
            string cleaned = LocalDiagnostics.Clean(rawChat);
            Assert(cleaned.Contains("ID:540") && cleaned.Contains("SayPacket2") &&
                !cleaned.Contains("secret chat text"), "chat payload removed from crash diagnostics");
            // All three cases, matching, differing and missing, must return a description instead
            // of throwing.
            Assert(LocalDiagnostics.NativeBaseline("system/Engine.dll",
                    "611875AEC7D1D144F834D57E48618CF1FE8BFB30D7A33F6EEF21CDF1B948E955").Contains("matches") &&
                LocalDiagnostics.NativeBaseline("system/NWindow.dll", "bad").Contains("differs") &&
                LocalDiagnostics.NativeBaseline("system/l2.bin", "MISSING").Contains("MISSING"),
                "native OLD baseline comparisons are informational");
            TargetArrowOptions.SelfTest();
            OldClientGuard.SelfTest();
            // The second argument is fixed at 100. These points pin the behaviour: 101 and 130
            // pass, 100 reports expiry, and 70 and 161 report clock skew in opposite directions.
            Assert(GuardLauncher.TicketTimeError(130, 100) == null &&
                GuardLauncher.TicketTimeError(101, 100) == null, "fresh runtime ticket accepted");
            Assert(GuardLauncher.TicketTimeError(100, 100).Contains("истёк") &&
                GuardLauncher.TicketTimeError(70, 100).Contains("спешат"), "expired ticket and fast clock explained");
            Assert(GuardLauncher.TicketTimeError(161, 100).Contains("отстают"),
                "slow clock explained without weakening ticket check");
            // A new GUID-named folder per run keeps leftovers from earlier runs out of the result.
            string fixture = Path.Combine(Path.GetTempPath(), "GhostSentinel-divine-settings-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(fixture, "system"));
            string skillFile = UpdateCore.Safe(fixture, "system/SkillFx.ini");
            string animationFile = UpdateCore.Safe(fixture, "system/externder.ini");
            // FutureOption in another section must survive the rewrite and also appear in the
            // backup.
            File.WriteAllText(skillFile, "[Cfg]\r\nAnimMaster=1\r\n[Other]\r\nFutureOption=7\r\n");
            // Two [SkillAnim] sections, both enabled=0, check that every duplicate is switched on
            // and not only the first.
            File.WriteAllText(animationFile, "[SkillAnim]\r\nenabled=0\r\n[Other]\r\nKeep=1\r\n[SkillAnim]\r\nenabled=0\r\n");
            Assert(DivineProtectionSettings.Ensure(fixture), "Divine Protection config repaired");
            string skillText = File.ReadAllText(skillFile);
            // The backup sits beside SkillFx.ini and must hold the text from before the repair.
            string backupText = File.ReadAllText(skillFile + ".before-divine-protection-20261205");
            Assert(skillText.Contains("Active=1") && skillText.Contains("[P1]") &&
                skillText.Contains("3284=1") && skillText.Contains("341=1") &&
                skillText.Contains("FutureOption=7") && backupText.Contains("FutureOption=7") &&
                !backupText.Contains("3284=1") && !backupText.Contains("341=1"),
                "Divine Protection and Touch of Life config preserve other settings and backup");
            string animationText = File.ReadAllText(animationFile);
            Assert(Regex.Matches(animationText, "enabled=1").Count == 2 && !animationText.Contains("enabled=0") &&
                animationText.Contains("Keep=1"), "duplicate skill animation sections enabled without resetting other options");
            // A second Ensure on already repaired files must report no change.
            Assert(!DivineProtectionSettings.Ensure(fixture), "Divine Protection config update is idempotent");
            // 8192 characters is the largest accepted response; one more must fail while reading.
            Assert(LicenseClient.ReadBounded(new StringReader(new string('x', 8192))).Length == 8192,
                "license response accepts boundary size");
            Reject(() => LicenseClient.ReadBounded(new StringReader(new string('x', 8193))),
                "oversized license response rejected while reading");
            // 32 hex characters become four upper-case groups of 8 after a GS- prefix.
            Assert(LicenseClient.FormatKey("1234567890abcdef1234567890abcdef") ==
                "GS-12345678-90ABCDEF-12345678-90ABCDEF", "key normalization preserved");
            // Each step below changes one field of a passing release, so every failure points to
            // that field.
            LauncherUpdate.Release release = new LauncherUpdate.Release {
                version = "99.0.0", sha256 = new string('a', 64),
                url = "https://launcher-host.example/GhostSentinel-Exclusive.exe"
            };
            Assert(LauncherUpdate.Validate(release), "new launcher update accepted");
            // An equal or older version gives a plain false ("no update"), while the bad URLs and
            // hash below must throw.
            release.version = UpdateCore.AppVersion; Assert(!LauncherUpdate.Validate(release), "same launcher does not update");
            release.version = "1.0.0"; Assert(!LauncherUpdate.Validate(release), "older launcher does not update");
            release.url = "http://updates-host.example/GhostSentinel-Exclusive.exe";
            Reject(() => LauncherUpdate.Validate(release), "insecure launcher URL rejected");
            // Only the host differs from the accepted https URL.
            release.url = "https://example.com/GhostSentinel-Exclusive.exe";
            Reject(() => LauncherUpdate.Validate(release), "foreign launcher URL rejected");
            // The valid URL is restored so the hash is the only invalid field in the next step.
            release.url = "https://launcher-host.example/GhostSentinel-Exclusive.exe";
            release.sha256 = "bad"; Reject(() => LauncherUpdate.Validate(release), "invalid launcher hash rejected");
            string updateFixture = Path.Combine(Path.GetTempPath(), "GhostSentinel-selfupdate-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(updateFixture);
            string originalLauncher = Path.Combine(updateFixture, "launcher.exe");
            string replacement = Path.Combine(updateFixture, "staged.exe");
            File.WriteAllText(originalLauncher, "old");
            File.WriteAllText(replacement, "new");
            // The start callback throws, so the replacement must be undone before the error
            // surfaces.
            Reject(() => LauncherUpdate.ReplaceAndRestart(replacement, originalLauncher,
                    () => { throw new IOException("simulated start failure"); }),
                "launcher restart failure reported");
            Assert(File.ReadAllText(originalLauncher) == "old",
                "launcher restart failure rolls back originalLauncher");
            bool restarted = false;
            // On success the new content takes the launcher's place and the old content stays in a
            // .launcher-backup file beside it.
            LauncherUpdate.ReplaceAndRestart(replacement, originalLauncher, () => restarted = true);
            Assert(restarted && File.ReadAllText(originalLauncher) == "new" &&
                File.ReadAllText(originalLauncher + ".launcher-backup") == "old",
                "atomic launcher replacement retains recovery backup");
            // The hash is now well-formed but is not the hash of the staged content, so only the
            // content check can reject it.
            release.sha256 = new string('a', 64);
            Reject(() => LauncherUpdate.VerifyBinary(replacement, release), "tampered launcher binary rejected");
            // root is the fake client, feed the update server folder, and source the tree holding
            // the newer payloads.
            string tests = Path.Combine(Path.GetTempPath(), "GhostSentinel-native-tests-" + Guid.NewGuid().ToString("N")), root = Path.Combine(tests, "client"), feed = Path.Combine(tests, "feed"), source = Path.Combine(tests, "source");
            Directory.CreateDirectory(feed);
            // Only the file's presence matters; LaunchInfo below resolves to it.
            Entry(root, "system/l2.exe", "fixture only, not executable");
            FileEntry dependency = Entry(root, "system/Core.u", "base");
            FileEntry update = Entry(source, "system/Test.u", "new payload");
            FileEntry added = Entry(source, "system/New.u", "new file");
            Archive(feed, source, update); Archive(feed, source, added);
            // Core.u is listed as a base-client dependency, not a patch file, and the client's
            // copy must still read "base" for Check to go ahead.
            Manifest manifest = new Manifest { schema = 1, version = "2.1.10", minimumUpdaterVersion = "2.0.0", files = new[] { update, added }, baseClientDependencies = new[] { dependency } };
            File.WriteAllText(Path.Combine(feed, "update-manifest.json"), UpdateCore.Serialize(manifest));
            // Gives the client an older Test.u, so it differs from the manifest while New.u is
            // missing; the returned entry is discarded, so update keeps the source hash.
            Entry(root, update.file, "old payload");
            UpdateCore core = new UpdateCore(root, feed, null, true);
            Assert(UpdateCore.CanLaunch(root), "launch allowed before manifest check with missing patch files");
            // With no feed, this instance only prepares the launch.
            UpdateCore offline = new UpdateCore(root, null, null, true);
            Assert(offline.LaunchInfo().FileName == UpdateCore.Safe(root, "system/l2.exe"),
                "launch path preparation is independent of update manifest; Play checks license separately");
            // A changed dependency must not stop play but must stop installation.
            File.WriteAllText(UpdateCore.Safe(root, dependency.file), "new official version");
            Assert(UpdateCore.CanLaunch(root) && offline.LaunchInfo().WorkingDirectory == UpdateCore.Safe(root, "system"),
                "new official files do not block launch");
            Reject(() => core.Check(), "incompatible official files still block patch installation");
            File.WriteAllText(UpdateCore.Safe(root, dependency.file), "base");
            // Both the Pending name and the literal marker name block launch; each is deleted so
            // later steps start with no marker.
            foreach (string marker in new[] { UpdateCore.Pending, "GhostSentinel-pending.json" }) {
                File.WriteAllText(UpdateCore.Safe(root, marker), "pending");
                Assert(!UpdateCore.CanLaunch(root), "unfinished write disables play");
                Reject(() => offline.LaunchInfo(), "unfinished write blocks launch handler");
                File.Delete(UpdateCore.Safe(root, marker));
            }
            Assert(!UpdateCore.CanLaunch(Path.Combine(root, "missing")), "missing game cannot launch");
            // The JSON round trip yields an independent copy, so the edits below leave manifest
            // unchanged.
            Manifest current = UpdateCore.Json<Manifest>(UpdateCore.Serialize(manifest));
            // Passing with 3.0.2 shows the running version meets that minimum; Assert(true) only
            // records the step.
            current.minimumUpdaterVersion = "3.0.2"; core.Validate(current); Assert(true, "accept required launcher 3.0.2");
            current.minimumUpdaterVersion = "99.0.0"; Reject(() => core.Validate(current), "reject future launcher requirement");
            // The minimum is put back to an accepted value, so the schema alone causes the
            // rejection.
            current.minimumUpdaterVersion = "3.0.2"; current.schema = 99;
            Reject(() => core.Validate(current), "reject unknown schema independently of version");
            Assert(ApprovedPaths.Patch.Contains("system/GhostOlympiad.u") &&
                ApprovedPaths.Patch.Contains("system/Interface.u"), "Olympiad patch paths supported");
            Reject(() => UpdateCore.Safe(root, "../outside"), "reject path traversal");
            // A colon would address an NTFS alternate data stream of an approved file.
            Reject(() => UpdateCore.Safe(root, "system/Test.u:stream"), "reject alternate data streams");
            Reject(() => UpdateCore.Safe(root, "system/../escape"), "reject nested traversal");
            Manifest duplicate = UpdateCore.Json<Manifest>(UpdateCore.Serialize(manifest));
            // The same entry twice gives duplicate paths.
            duplicate.files = new[] { update, update };
            Reject(() => core.Validate(duplicate), "reject duplicate manifest paths");
            // Test.u holds old content and New.u is missing, giving two changes.
            Assert(core.Check().changed.Length == 2, "detect changed and missing files");
            // FailAfter = 1 makes Install throw; the following asserts check that files and the
            // pending marker are back to their pre-install state.
            core.FailAfter = 1; Reject(() => core.Install(core.Check()), "injected install failure");
            Assert(File.ReadAllText(UpdateCore.Safe(root, update.file)) == "old payload" && !File.Exists(UpdateCore.Safe(root, added.file)), "rollback restores previous file and missing state");
            Assert(!File.Exists(UpdateCore.Safe(root, UpdateCore.Pending)), "rollback clears pending marker");
            // -1 lets the remaining installs run without the injected failure.
            core.FailAfter = -1;
            string archive = UpdateCore.Safe(feed, update.download.name); byte[] good = File.ReadAllBytes(archive);
            // The archive is replaced with plain text, and Install must refuse before touching the
            // client.
            File.WriteAllText(archive, "corrupt"); Reject(() => core.Install(core.Check()), "corrupt archive blocked before writes");
            Assert(File.ReadAllText(UpdateCore.Safe(root, update.file)) == "old payload", "corrupt download preserves client");
            // The saved bytes go back so the next install can succeed.
            File.WriteAllBytes(archive, good);
            core.Install(core.Check()); Assert(core.Check().changed.Length == 0, "successful update verifies every file");
            // Exactly one backup folder must exist after one successful and two failed installs.
            Assert(Directory.EnumerateDirectories(Path.Combine(root, "GhostSentinel-backups")).Count() == 1,
                "successful update retains one verified rollback folder");
            // A file outside the manifest, used to show that rollback leaves it alone.
            File.WriteAllText(UpdateCore.Safe(root, "system/WindowsInfo.ini"), "personal layout");
            string remoteJson = File.ReadAllText(Path.Combine(feed, "update-manifest.json"));
            // The feed's manifest now carries an older version than the installed 2.1.10, which
            // Check must refuse.
            Manifest downgrade = UpdateCore.Json<Manifest>(remoteJson); downgrade.version = "1.0.0"; File.WriteAllText(Path.Combine(feed, "update-manifest.json"), UpdateCore.Serialize(downgrade));
            Reject(() => core.Check(), "older server manifest cannot downgrade installed patch");
            File.WriteAllText(Path.Combine(feed, "update-manifest.json"), remoteJson);
            // A client file that no longer matches the installed version makes RestoreLast refuse.
            File.WriteAllText(UpdateCore.Safe(root, update.file), "unexpected edit");
            Reject(() => core.RestoreLast(), "rollback rejects changed client");
            // Rewrites Test.u from its archive so it matches the installed version again, which
            // RestoreLast then accepts.
            using (ZipArchive a = ZipFile.OpenRead(archive)) { using (StreamReader r = new StreamReader(a.Entries[0].Open())) File.WriteAllText(UpdateCore.Safe(root, update.file), r.ReadToEnd()); }
            core.RestoreLast();
            Assert(File.ReadAllText(UpdateCore.Safe(root, update.file)) == "old payload" &&
                !File.Exists(UpdateCore.Safe(root, added.file)), "manual rollback restores original and missing states");
            Assert(File.ReadAllText(UpdateCore.Safe(root, "system/WindowsInfo.ini")) == "personal layout", "rollback preserves personal layout");
            core.Install(core.Check());
            // With the archive renamed away, this install can only succeed if nothing needs
            // downloading.
            File.Move(archive, archive + ".disabled");
            core.Install(core.Check());
            Assert(core.Check().changed.Length == 0, "unchanged files require no downloads");
            File.Move(archive + ".disabled", archive);
            // Only Test.u is removed, so the next install must fetch just that one archive.
            File.Delete(UpdateCore.Safe(root, update.file));
            core.Install(core.Check());
            Assert(core.Check().changed.Length == 0, "missing file downloads independently");
            // Simulates an interrupted install: a backup folder holds the earlier copy under
            // original/, and the pending marker holds a journal listing it with existed=true and
            // its hash.
            string interrupted = "GhostSentinel-backups/native-" + Guid.NewGuid().ToString("N"), interruptedPath = UpdateCore.Safe(root, interrupted);
            FileEntry original = Entry(interruptedPath, "original/" + update.file, "pre-interruption");
            File.WriteAllText(UpdateCore.Safe(root, UpdateCore.Pending), UpdateCore.Serialize(new Journal { root = root, folder = interrupted, entries = new[] { new SavedFile { file = update.file, existed = true, sha256 = original.sha256 } } }));
            // Recover reads the journal from the pending marker and copies the saved file back.
            core.Recover();
            Assert(File.ReadAllText(UpdateCore.Safe(root, update.file)) == "pre-interruption", "recover interrupted transaction");
            // Built with false as its last argument; this instance must refuse a manifest entry
            // for d3d9.dll.
            UpdateCore prod = new UpdateCore(root, feed, null, false);
            Manifest injected = UpdateCore.Json<Manifest>(UpdateCore.Serialize(manifest));
            injected.files[0].file = "system/d3d9.dll";
            Reject(() => prod.Validate(injected), "production forbids d3d9 modification");
            // Reached only when every check has passed; the fixture root is appended as the last
            // line.
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results.txt"), results.Concat(new[] { "Fixtures: " + tests }));
            return 0;
        }
    }
}
