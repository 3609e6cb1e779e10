/*
 * Lets a user set a square size for two adjacent 32-bit fields inside Interface.xdat while
 * signature checks still accept the file. Normalize resets both fields to 60 in a copy and
 * compares the copy's SHA-256 with a template hash, trying the current layout first and then an
 * older layout at other offsets. MatchesSigned uses Normalize to accept an edited file against
 * either signed hash. Apply reads the wanted size through ReadSize, writes it via WriteAtomic only
 * when it differs, and records the size in a second ini. SelfTest drives Apply on a template copy
 * and checks that no other byte changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace GhostSentinel {
    internal static class TacticalSignOptions {
        private const string Relative = "system/Interface.xdat";
        private const string TemplateHash =
            "d7f330daed6dccddc7e4868303068ec504f1c6a62a8d4b815dda6905c5dacc6c";
        /// <summary>
        /// HeightOffset is WidthOffset plus 4, so the two Int32 fields sit back to back; the byte
        /// comparison in SelfTest depends on that.
        /// </summary>
        private const int WidthOffset = 3241442;
        private const int HeightOffset = 3241446;
        private const string PreviousTemplateHash =
            "81934690427f1e5ef53375a35037b4e9069fd17bb3895fcd6b87a3d0b22c83f4";
        /// <summary>
        /// The older layout keeps the same 4-byte gap between its two fields.
        /// </summary>
        private const int PreviousWidthOffset = 3240758;
        private const int PreviousHeightOffset = 3240762;
        /// <summary>
        /// Keeps a configured size in 24..128, the range Normalize accepts; for example, 200
        /// becomes 128 and 10 becomes 24.
        /// </summary>
        private static int Clamp(int value) { return Math.Max(24, Math.Min(128, value)); }
        private static byte[] Normalize(byte[] bytes, string templateHash, int widthOffset,
            int heightOffset) {
            // Both fields are 4 bytes and widthOffset lies below heightOffset, so a length beyond
            // heightOffset+3 covers both reads; shorter input returns null instead of throwing.
            if (bytes.Length <= heightOffset + 3) return null;
            int width = BitConverter.ToInt32(bytes, widthOffset);
            int height = BitConverter.ToInt32(bytes, heightOffset);
            // Only square values in range count as a valid edit: 88x88 passes, while 88x60 or
            // 200x200 returns null.
            if (width != height || width < 24 || width > 128) return null;
            // Working on a copy leaves the caller's array intact, and Apply reads the old width
            // from that array afterwards.
            byte[] normalized = (byte[])bytes.Clone();
            // The template hash covers the file with 60 in both fields, so every in-range size
            // maps back to the same digest.
            Buffer.BlockCopy(BitConverter.GetBytes(60), 0, normalized, widthOffset, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(60), 0, normalized, heightOffset, 4);
            using (SHA256 digest = SHA256.Create()) {
                // Hex is lowercased to match the lowercase constants; a difference in any byte
                // outside the two fields returns null.
                if (BitConverter.ToString(digest.ComputeHash(normalized))
                        .Replace("-", "").ToLowerInvariant() != templateHash)
                    return null;
            }
            return normalized;
        }
        /// <summary>
        /// The relative path must equal Relative exactly (ordinal, case-sensitive), and the length
        /// must equal the signed length before any hashing is done.
        /// </summary>
        internal static bool MatchesSigned(string relative, string path, long bytes, string sha) {
            if (relative != Relative || !File.Exists(path) || new FileInfo(path).Length != bytes)
                return false;
            // The signed hash decides the offsets: the current hash uses the current offsets, the
            // previous hash the older ones, and any other hash returns false so callers can fall
            // back to an exact comparison.
            if (string.Equals(sha, TemplateHash, StringComparison.OrdinalIgnoreCase))
                return Normalize(File.ReadAllBytes(path), TemplateHash,
                    WidthOffset, HeightOffset) != null;
            return string.Equals(sha, PreviousTemplateHash, StringComparison.OrdinalIgnoreCase) &&
                Normalize(File.ReadAllBytes(path), PreviousTemplateHash,
                    PreviousWidthOffset, PreviousHeightOffset) != null;
        }
        /// <summary>
        /// Only a Size key inside a [Display] section counts, and the first one that parses wins; a
        /// Size that does not parse is skipped and scanning goes on.
        /// </summary>
        private static int ReadSize(string root) {
            string path = UpdateCore.Safe(root, "system/GhostSentinel-tactical.ini");
            // A missing file, or one with no usable Size, gives 60.
            if (!File.Exists(path)) return 60;
            bool display = false;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                // Every header line resets the flag, so keys in other sections are ignored until
                // the next [Display] header.
                if (line.StartsWith("[")) display = string.Equals(line, "[Display]",
                    StringComparison.OrdinalIgnoreCase);
                else {
                    int sep = line.IndexOf('=');
                    int value;
                    // Key and value are trimmed and the key match ignores case, so " size = 32 "
                    // reads as 32; parsing uses the invariant culture.
                    if (display && sep >= 0 && string.Equals(line.Substring(0, sep).Trim(), "Size",
                        StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(line.Substring(sep + 1).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out value))
                        return Clamp(value);
                }
            }
            return 60;
        }
        internal static void Apply(string root) {
            string path = UpdateCore.Safe(root, Relative);
            byte[] bytes = File.ReadAllBytes(path);
            int widthOffset = WidthOffset;
            int heightOffset = HeightOffset;
            // The current layout is tried first; only if it fails are the older offsets used, and
            // those offsets then drive the write below.
            byte[] normalized = Normalize(bytes, TemplateHash, widthOffset, heightOffset);
            if (normalized == null) {
                widthOffset = PreviousWidthOffset;
                heightOffset = PreviousHeightOffset;
                normalized = Normalize(bytes, PreviousTemplateHash, widthOffset, heightOffset);
            }
            // A file matching neither template is left as it is, and no applied report is written.
            if (normalized == null) return;
            int size = ReadSize(root);
            // The comparison uses the original bytes, so a second Apply with Size=88 on an 88 file
            // rewrites nothing and only refreshes the report.
            if (BitConverter.ToInt32(bytes, widthOffset) != size) {
                // normalized holds 60 in both fields here, so both are overwritten to keep the
                // pair square.
                Buffer.BlockCopy(BitConverter.GetBytes(size), 0, normalized, widthOffset, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(size), 0, normalized, heightOffset, 4);
                WriteAtomic(path, normalized);
            }
            string applied = UpdateCore.Safe(root, "system/GhostSentinel-tactical-applied.ini");
            WriteAtomic(applied, System.Text.Encoding.ASCII.GetBytes("[Display]\r\nSize=" +
                size.ToString(CultureInfo.InvariantCulture) + "\r\n"));
        }
        private static void WriteAtomic(string path, byte[] bytes) {
            // The temporary file sits beside the target with a random suffix, so the following
            // Replace or Move stays within one directory.
            string t = path + ".tactical-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllBytes(t, bytes);
                // File.Replace needs an existing destination, so a first write uses Move; no
                // backup copy is kept.
                if (File.Exists(path)) File.Replace(t, path, null);
                else File.Move(t, path);
            } finally { if (File.Exists(t)) File.Delete(t); }
        }
        /// <summary>
        /// template must be an unmodified Interface.xdat in the current layout, because every check
        /// below reads WidthOffset.
        /// </summary>
        internal static void SelfTest(string fixture, string template) {
            Directory.CreateDirectory(Path.Combine(fixture, "system"));
            string xdat = Path.Combine(fixture, Relative);
            byte[] original = File.ReadAllBytes(template);
            File.WriteAllBytes(xdat, original);
            Apply(fixture);
            // With no GhostSentinel-tactical.ini present yet, Apply must settle on 60.
            if (BitConverter.ToInt32(File.ReadAllBytes(xdat), WidthOffset) != 60 || ReadSize(fixture) != 60)
                throw new Exception("A fresh install must default to 60 px");
            // The sizes cover both clamp bounds and the default, and each pass writes a new ini
            // value for Apply to read.
            foreach (int size in new[] { 24, 32, 60, 88, 128 }) {
                File.WriteAllText(Path.Combine(fixture, "system/GhostSentinel-tactical.ini"),
                    "[Display]\r\nSize=" + size + "\r\n");
                Apply(fixture);
                byte[] patched = File.ReadAllBytes(xdat);
                string report = File.ReadAllText(Path.Combine(fixture,
                    "system/GhostSentinel-tactical-applied.ini"));
                if (report != "[Display]\r\nSize=" + size.ToString(CultureInfo.InvariantCulture) + "\r\n")
                    throw new Exception("Applied size reported to the game is incorrect");
                if (BitConverter.ToInt32(patched, WidthOffset) != size ||
                    !MatchesSigned(Relative, xdat, original.Length, TemplateHash))
                    throw new Exception("Tactical size normalization failed");
                // Skips WidthOffset..HeightOffset-1 and HeightOffset..HeightOffset+3, which are
                // exactly the two fields: 3241442..3241449 in the current layout.
                for (int i = 0; i < patched.Length; i++)
                    if ((i < WidthOffset || i >= HeightOffset) &&
                        (i < HeightOffset || i >= HeightOffset + 4) && patched[i] != original[i])
                        throw new Exception("Unrelated XDAT byte changed");
            }
            byte[] modified = File.ReadAllBytes(xdat);
            // Byte 128 lies outside the size fields and the length is unchanged, so only the hash
            // comparison can reject this edit.
            modified[128] ^= 0x01;
            File.WriteAllBytes(xdat, modified);
            if (MatchesSigned(Relative, xdat, modified.Length, TemplateHash))
                throw new Exception("Unrelated layout modification accepted");
            File.WriteAllBytes(xdat, original);
            File.Delete(Path.Combine(fixture, "system/GhostSentinel-tactical.ini"));
            Console.WriteLine(
                "PASS: tactical sizes 24/32/60/88/128; only two native size fields change; unrelated modifications rejected");
        }
    }
    public static class TacticalOptionsTest {
        public static int Main(string[] args) {
            // args[0] is the fixture directory and args[1] the template; any exception, including
            // a missing argument, prints to stderr and returns exit code 1.
            try { TacticalSignOptions.SelfTest(args[0], args[1]); return 0; }
            catch (Exception e) { Console.Error.WriteLine(e); return 1; }
        }
    }
}
