/*
 * Checks the integrity of Interface.xdat and other signed files, and keeps a target-marker option
 * permanently off. MatchesSigned first accepts a size-adjusted xdat through TacticalSignOptions;
 * otherwise it requires the exact length and SHA-256. PrepareDownloaded requires a freshly
 * downloaded xdat to match its signed hash byte for byte, and checks no other path.
 */
using System;
using System.IO;

namespace GhostSentinel {
    internal static class TargetArrowOptions {
        private const string Relative = "system/Interface.xdat";
        /// <summary>
        /// Always reports the option as off.
        /// </summary>
        internal static bool Load(string root) { return false; }
        internal static bool MatchesSigned(string root, string relative, string path,
            long bytes, string sha256) {
            if (TacticalSignOptions.MatchesSigned(relative, path, bytes, sha256)) return true;
            return File.Exists(path) && new FileInfo(path).Length == bytes &&
                string.Equals(UpdateCore.Hash(path), sha256, StringComparison.OrdinalIgnoreCase);
        }
        internal static void PrepareDownloaded(string root, string relative, string path,
            string signedHash) {
            if (relative == Relative && !string.Equals(UpdateCore.Hash(path), signedHash,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("Загруженная разметка цели не совпадает с подписанным пакетом.");
        }
        /// <summary>
        /// Passing true always throws; passing false does nothing.
        /// </summary>
        internal static void Save(string root, bool enabled) {
            if (enabled) throw new IOException("Используется стандартный вид цели Ixrovel.");
        }
        internal static void SelfTest() {
            string fixture = Path.Combine(Path.GetTempPath(),
                "gs-native-target-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixture);
            string xdat = Path.Combine(fixture, "Interface.xdat");
            // "native" is 6 bytes as UTF-8 without a BOM, matching the length 6 below; its hash
            // matches neither template, so the exact-hash path is what gets tested.
            File.WriteAllText(xdat, "native");
            string hash = UpdateCore.Hash(xdat);
            // An all-zero hash must fail even though the path and length match.
            if (!MatchesSigned(fixture, Relative, xdat, 6, hash) ||
                MatchesSigned(fixture, Relative, xdat, 6, new string('0', 64)))
                throw new Exception("Native target marker integrity failed");
            PrepareDownloaded(fixture, Relative, xdat, hash);
        }
    }
}
