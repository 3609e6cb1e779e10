/*
 * Turns on a fixed set of keys in two client INI files, changing only what differs. Ensure calls
 * Update once per key. Update reads the file, passes its text through Set, and writes the result
 * through a temporary file with a one-time backup.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GhostSentinel {
    static class DivineProtectionSettings {
        /// <summary>
        /// Sets key to value in every section whose trimmed header matches case-insensitively. It
        /// replaces each existing key line in that section, or inserts one before the next header.
        /// With no matching header, trailing blank lines are dropped and the section is appended.
        /// Example: empty text with section Cfg, key Active and value 1 gives the two lines [Cfg]
        /// and Active=1 plus a final newline.
        /// </summary>
        static string Set(string text, string section, string key, string value) {
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = new System.Collections.Generic.List<string>(Regex.Split(text, @"\r?\n"));
            var headerIndices = new System.Collections.Generic.List<int>();
            for (int i = 0; i < lines.Count; i++) if (string.Equals(lines[i].Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase)) headerIndices.Add(i);
            if (headerIndices.Count == 0) {
                while (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section + "]"); lines.Add(key + "=" + value);
            } else for (int index = headerIndices.Count - 1; index >= 0; index--) {
                int header = headerIndices[index];
                int next = lines.Count;
                for (int i = header + 1; i < lines.Count; i++) if (Regex.IsMatch(lines[i], @"^\s*\[.+\]\s*$")) { next = i; break; }
                bool replaced = false;
                for (int i = header + 1; i < next; i++) if (Regex.IsMatch(lines[i], @"^\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase)) { lines[i] = key + "=" + value; replaced = true; }
                if (!replaced) lines.Insert(next, key + "=" + value);
            }
            // The detected newline style is reused and the output ends with exactly one newline. A
            // file that lacked a final newline therefore differs from the result and is rewritten.
            string result = string.Join(newline, lines);
            return result.TrimEnd('\r', '\n') + newline;
        }
        /// <summary>
        /// Preserves the detected encoding and writes nothing when the text is unchanged: a file
        /// without a byte order mark stays without one, and one that is not valid UTF-8 (a legacy
        /// codepage) is read and written byte for byte. The backup is made once and never
        /// overwritten.
        /// </summary>
        static bool Update(string root, string relative, string section, string key, string value) {
            string path = UpdateCore.Safe(root, relative); string original = ""; Encoding encoding = new UTF8Encoding(false);
            if (File.Exists(path)) try { using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false, true), true)) { original = reader.ReadToEnd(); encoding = reader.CurrentEncoding; } }
                catch (DecoderFallbackException) { encoding = L2Ini413.ByteText; original = File.ReadAllText(path, encoding); }
            // Returning false before the backup and write means an already-correct file is left
            // untouched.
            string current = Set(original, section, key, value); if (current == original) return false;
            string backup = UpdateCore.Safe(root, relative + ".before-divine-protection-20261205"); if (File.Exists(path) && !File.Exists(backup)) File.Copy(path, backup);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, current, encoding); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return true;
        }
        internal static bool Ensure(string root) {
            // Each Update call sits before the || so it still runs after an earlier call reported
            // a change. The result is true if any file was written.
            bool changed = false;
            changed = Update(root, "system/SkillFx.ini", "Cfg", "AnimMaster", "1") || changed;
            changed = Update(root, "system/SkillFx.ini", "Cfg", "Active", "1") || changed;
            changed = Update(root, "system/SkillFx.ini", "P1", "3284", "1") || changed;
            changed = Update(root, "system/SkillFx.ini", "P1", "341", "1") || changed;
            changed = Update(root, "system/externder.ini", "SkillAnim", "enabled", "1") || changed;
            return changed;
        }
    }
}
