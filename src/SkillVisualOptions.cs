/*
 * Stores the chosen visual effects profile in a small ASCII file under system/, returning original
 * when the file is absent. Load and Save both pass values through the Validate whitelist, and Save
 * writes through a temp file, checking that the game is closed both before and after the write.
 * SelfTest runs default, save and rollback round trips in a throwaway temp folder and deletes it
 * afterwards.
 */
using System;
using System.IO;

namespace GhostSentinel
{
    internal static class SkillVisualOptions
    {
        private const string Relative = "system/GhostSentinel-visual-profile.ini";
        internal static string Validate(string value)
        {
            if (value == "original" || value == "sysavia-hydro") return value;
            throw new IOException("Неизвестный профиль визуальных эффектов.");
        }
        internal static string Load(string root)
        {
            string path = UpdateCore.Safe(root, Relative);
            if (!File.Exists(path)) return "original";
            // Anything above 128 bytes is treated as damage before the file is read.
            if (new FileInfo(path).Length > 128) throw new IOException("Настройка эффектов повреждена.");
            // Trim removes the CRLF that Save appends.
            string value = File.ReadAllText(path, System.Text.Encoding.ASCII).Trim();
            return Validate(value);
        }
        internal static void Save(string root, string profile)
        {
            profile = Validate(profile);
            string target = UpdateCore.Safe(root, "system/l2.exe");
            if (GuardLauncher.GameRunning(target)) throw new IOException("Закрой эту игру перед сменой эффектов.");
            string path = UpdateCore.Safe(root, Relative);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, profile + "\r\n", System.Text.Encoding.ASCII);
                // This second check narrows the window in which the game could start before the
                // swap; on throw, finally removes the temp file.
                if (GuardLauncher.GameRunning(target)) throw new IOException("Игра запущена во время изменения эффектов.");
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal static void SelfTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "gs-visual-profile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "system"));
            try
            {
                if (Load(root) != "original") throw new Exception("Default visual profile failed");
                Save(root, "sysavia-hydro"); if (Load(root) != "sysavia-hydro") throw new Exception("Visual profile save failed");
                Save(root, "original"); if (Load(root) != "original") throw new Exception("Visual profile rollback failed");
                // A path-like value must be refused by the whitelist.
                bool rejected = false; try { Validate("../../bad"); } catch (IOException) { rejected = true; } if (!rejected) throw new Exception("Invalid visual profile accepted");
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
