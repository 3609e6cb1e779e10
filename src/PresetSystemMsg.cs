/*
 * Swaps the four SystemMsg data files of a game install for one preset embedded in the launcher,
 * and later puts the signed originals back. Apply checks that the game is closed, that no other
 * custom SystemMsg is loaded and that every current file matches the size and SHA-256 in the
 * signed patch manifest. It then copies each file to a numbered backup, writes the preset over all
 * four and writes a marker file last. Active reads that marker, and MatchesSigned and Restore use
 * it with the backups to tell a preset install from a changed one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace GhostSentinel
{
    internal static class PresetSystemMsg
    {
        /// <summary>
        /// Marker file whose presence means the preset is installed; Active accepts it only when
        /// its trimmed text is exactly Marker.
        /// </summary>
        private const string Setting = "system/GhostSentinel-sysavia-systemmsg.ini";
        private const string Marker = "GhostSentinel-Sysavia-SystemMsg-v1";
        private const string Resource = "sysavia-systemmsg.dat";
        private const string PresetHash = "4744538fef98aadac4f4248cd0f7e02a7d42ba9715d5961bcdded5e95cb0f614";
        /// <summary>
        /// Index i here ties each target to Backup(i) and to signed[i] from Signed, so reordering
        /// entries would pair files with the wrong backups and hashes.
        /// </summary>
        private static readonly string[] Paths = { "system/x20/SystemMsg-e.dat", "system/x20/SystemMsg-ru.dat", "system/x20new/SystemMsg-e.dat", "system/x20new/SystemMsg-ru.dat" };

        /// <summary>
        /// Backup name uses the position in Paths, e.g. index 2 (system/x20new/SystemMsg-e.dat)
        /// maps to ...-sysavia-2.dat.
        /// </summary>
        private static string Backup(int index) { return "system/GhostSentinel-original-systemmsg-sysavia-" + index + ".dat"; }
        /// <summary>
        /// Lowercase hex with no separators, so a 32-byte digest becomes 64 characters, the same
        /// form as PresetHash.
        /// </summary>
        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Apply and Restore call this again before every file write, so a game started mid-way
        /// stops the loop with an exception.
        /// </summary>
        private static void RequireClosed(string root) { if (GuardLauncher.GameRunning(UpdateCore.Safe(root, "system/l2.exe"))) throw new IOException("Закрой эту игру перед сменой SystemMsg."); }
        private static byte[] Preset()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (stream == null) throw new IOException("Кастомный SystemMsg отсутствует в лаунчере.");
                using (var m = new MemoryStream())
                {
                    stream.CopyTo(m);
                    var bytes = m.ToArray();
                    // Both the exact length and the hash must match, so a wrong resource is
                    // refused before any game file is touched.
                    if (bytes.Length != 146608 || !Hash(bytes).Equals(PresetHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Кастомный SystemMsg повреждён.");
                    return bytes;
                }
            }
        }
        /// <summary>
        /// A missing file means inactive, but an oversized or wrong file throws instead of
        /// returning false, so a damaged setting stops Apply and Restore rather than being ignored.
        /// </summary>
        internal static bool Active(string root) { var p = UpdateCore.Safe(root, Setting); if (!File.Exists(p)) return false; if (new FileInfo(p).Length > 128 || File.ReadAllText(p, System.Text.Encoding.UTF8).Trim() != Marker) throw new IOException("Настройка кастомного SystemMsg повреждена."); return true; }
        /// <summary>
        /// True only when relative is in Paths, the preset is active, the live file is exactly the
        /// preset and the backup at the same index matches the signed size and hash, so an
        /// installed preset can count as the signed file.
        /// </summary>
        internal static bool MatchesSigned(string root, string relative, string path, long bytes, string sha256) { int i = Array.IndexOf(Paths, relative); if (i < 0 || !Active(root) || !File.Exists(path) || new FileInfo(path).Length != 146608 || !UpdateCore.Hash(path).Equals(PresetHash, StringComparison.OrdinalIgnoreCase)) return false; var b = UpdateCore.Safe(root, Backup(i)); return File.Exists(b) && new FileInfo(b).Length == bytes && UpdateCore.Hash(b).Equals(sha256, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns manifest entries in Paths order; Single throws if a path is listed zero times or
        /// more than once.
        /// </summary>
        private static PatchIntegrity.Asset[] Signed(string root) { var m = UpdateCore.Safe(root, "GhostSentinel-launch.portable.signed.json"); if (!File.Exists(m)) throw new IOException("Сначала установи персональный патч."); var list = PatchIntegrity.ParseEnvelope(File.ReadAllText(m)); return Paths.Select(path => list.files.Single(asset => asset.file == path)).ToArray(); }
        internal static void Apply(string root)
        {
            RequireClosed(root);
            // A non-null result means another SystemMsg override is in place, and the two are not
            // stacked.
            if (CustomSystemMsg.Load(root) != null) throw new IOException("Сначала верни обычный SystemMsg.");
            // Preset and manifest load before Active is checked, so a missing resource or manifest
            // fails with nothing changed.
            byte[] preset = Preset();
            var signed = Signed(root);
            // Already applied: every file is only re-checked, nothing is rewritten.
            if (Active(root))
            {
                for (int i = 0; i < Paths.Length; i++) if (!MatchesSigned(root, Paths[i], UpdateCore.Safe(root, Paths[i]), signed[i].bytes, signed[i].sha256)) throw new IOException("Кастомный SystemMsg изменён. Верни обычный и проверь патч.");
                return;
            }
            // All four originals are checked before the first backup is made, so backups only ever
            // receive signed content.
            for (int i = 0; i < Paths.Length; i++) { var p = UpdateCore.Safe(root, Paths[i]); if (!File.Exists(p) || new FileInfo(p).Length != signed[i].bytes || !UpdateCore.Hash(p).Equals(signed[i].sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Текущий SystemMsg изменён. Сначала проверь патч лаунчером."); }
            // Overwrites any backups left from an earlier Apply.
            for (int i = 0; i < Paths.Length; i++) File.Copy(UpdateCore.Safe(root, Paths[i]), UpdateCore.Safe(root, Backup(i)), true);
            try
            {
                for (int i = 0; i < Paths.Length; i++)
                {
                    // The temp name sits beside the target so File.Replace can swap it in on the
                    // same volume.
                    RequireClosed(root); var dest = UpdateCore.Safe(root, Paths[i]); var temp = dest + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
                    // finally removes the temp file whether the write or the replace failed.
                    try { File.WriteAllBytes(temp, preset); File.Replace(temp, dest, null); } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                // Written only after all four files are replaced, so Active turns true only after
                // a full swap; UTF-8 without BOM.
                File.WriteAllText(UpdateCore.Safe(root, Setting), Marker + "\n", new System.Text.UTF8Encoding(false));
            }
            catch { for (int i = 0; i < Paths.Length; i++) File.Copy(UpdateCore.Safe(root, Backup(i)), UpdateCore.Safe(root, Paths[i]), true); throw; }
        }
        internal static void Restore(string root)
        {
            RequireClosed(root);
            // Nothing to undo when the marker is absent.
            if (!Active(root)) return;
            var signed = Signed(root);
            // This first pass only validates: each backup must match its signed entry and each
            // target must be the preset or already the signed file, so one bad file aborts before
            // anything is replaced.
            for (int i = 0; i < Paths.Length; i++) { var dest = UpdateCore.Safe(root, Paths[i]); var backup = UpdateCore.Safe(root, Backup(i)); if (!File.Exists(backup) || new FileInfo(backup).Length != signed[i].bytes || !UpdateCore.Hash(backup).Equals(signed[i].sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Резервная копия SystemMsg повреждена. Проверь патч лаунчером."); if (!File.Exists(dest) || (!UpdateCore.Hash(dest).Equals(PresetHash, StringComparison.OrdinalIgnoreCase) && !UpdateCore.Hash(dest).Equals(signed[i].sha256, StringComparison.OrdinalIgnoreCase))) throw new IOException("Кастомный SystemMsg изменён. Проверь патч лаунчером."); }
            for (int i = 0; i < Paths.Length; i++)
            {
                RequireClosed(root); var dest = UpdateCore.Safe(root, Paths[i]);
                // Targets that already hold the signed content are skipped.
                if (!UpdateCore.Hash(dest).Equals(signed[i].sha256, StringComparison.OrdinalIgnoreCase))
                {
                    var temp = dest + ".restore-" + Guid.NewGuid().ToString("N") + ".tmp"; try { File.Copy(UpdateCore.Safe(root, Backup(i)), temp); File.Replace(temp, dest, null); } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
            // Deleted last, so a failure in the loop leaves the preset reported as active and
            // Restore can be run again.
            File.Delete(UpdateCore.Safe(root, Setting));
        }
    }
}
