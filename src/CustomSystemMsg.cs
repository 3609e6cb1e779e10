/*
 * Lets a player swap one listed message table for a user-supplied one and later put the signed
 * file back, while integrity checks still accept the swapped file. Save validates the new table,
 * backs up the signed file once and records a three-line setting: chosen path, chosen hash,
 * original hash. Restore copies the backup back and deletes that setting. MatchesSigned reads the
 * same setting so a recorded user table still passes as the signed asset, and hands other cases to
 * PresetSystemMsg.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GhostSentinel {
    static class CustomSystemMsg {
        /// <summary>
        /// There is one setting and one backup, so only one user table can be recorded at a time.
        /// </summary>
        const string Setting = "system/GhostSentinel-custom-systemmsg.ini";
        const string Backup = "system/GhostSentinel-original-systemmsg.dat";
        static string Hash(string path) { return UpdateCore.Hash(path); }
        /// <summary>
        /// Only these relative paths can be swapped; the list is compared ordinally, so a different
        /// case or slash style is rejected.
        /// </summary>
        internal static readonly string[] Paths = new string[] {
            "system/SystemMsg-e.dat", "system/SystemMsg-ru.dat", "system/SystemMsg-eu.dat",
            "system/x20/SystemMsg-e.dat", "system/x20/SystemMsg-ru.dat",
            "system/x20new/SystemMsg-e.dat", "system/x20new/SystemMsg-ru.dat"
        };
        /// <summary>
        /// file is one of Paths, sha256 is the hash of the installed user table, and originalSha256
        /// is the hash of the signed file held in Backup.
        /// </summary>
        internal class Choice { public string file, sha256, originalSha256; }
        /// <summary>
        /// Returns null when nothing is recorded. It throws if the setting exceeds 512 bytes, lacks
        /// exactly three lines, names an unlisted path or holds a malformed digest. Both hashes are
        /// lowercased before use.
        /// </summary>
        internal static Choice Load(string root) {
            string path = UpdateCore.Safe(root, Setting);
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 512) throw new IOException("Настройка SystemMsg повреждена.");
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length != 3 || !Paths.Contains(lines[0], StringComparer.Ordinal) || !UpdateCore.Digest(lines[1]) || !UpdateCore.Digest(lines[2])) throw new IOException("Настройка SystemMsg повреждена.");
            return new Choice { file = lines[0], sha256 = lines[1].ToLowerInvariant(), originalSha256 = lines[2].ToLowerInvariant() };
        }
        /// <summary>
        /// First accepts an exact size and hash match. Otherwise a listed path that is the recorded
        /// choice passes only if the signed hash equals the recorded original, the backup has the
        /// signed size and original hash, and the installed file still has the recorded user hash.
        /// Other listed paths are judged by PresetSystemMsg.
        /// </summary>
        internal static bool MatchesSigned(string root, string relative, string path, long bytes, string sha256) {
            if (File.Exists(path) && new FileInfo(path).Length == bytes && string.Equals(Hash(path), sha256, StringComparison.OrdinalIgnoreCase)) return true;
            if (!Paths.Contains(relative, StringComparer.Ordinal)) return false;
            Choice choice = Load(root);
            if (choice == null || choice.file != relative || !File.Exists(path)) return PresetSystemMsg.MatchesSigned(root, relative, path, bytes, sha256);
            string backup = UpdateCore.Safe(root, Backup);
            // The size is checked on the backup, not the installed file, because a user table may
            // differ in length from the signed one.
            return choice.originalSha256.Equals(sha256, StringComparison.OrdinalIgnoreCase) && File.Exists(backup) && new FileInfo(backup).Length == bytes && Hash(backup) == choice.originalSha256 && Hash(path) == choice.sha256;
        }
        /// <summary>
        /// SingleOrDefault also throws if the manifest lists the path more than once.
        /// </summary>
        static PatchIntegrity.Asset SignedAsset(string root, string relative) {
            string manifest = UpdateCore.Safe(root, "GhostSentinel-launch.portable.signed.json");
            if (!File.Exists(manifest)) throw new IOException("Сначала установи персональный патч.");
            PatchIntegrity.AssetList list = PatchIntegrity.ParseEnvelope(File.ReadAllText(manifest));
            PatchIntegrity.Asset asset = list.files.SingleOrDefault(a => a.file == relative);
            if (asset == null) throw new IOException("SystemMsg отсутствует в подписанном списке патча.");
            return asset;
        }
        /// <summary>
        /// Save and Restore call this before starting and again just before replacing the target,
        /// so a game started mid-operation still blocks the swap.
        /// </summary>
        static void RequireClosed(string root) { if (GuardLauncher.GameRunning(UpdateCore.Safe(root, "system/l2.exe"))) throw new IOException("Закрой эту игру перед сменой SystemMsg."); }
        /// <summary>
        /// A table passes only if its size is 1 KB to 4 MB and its first 28 bytes decode as UTF-16
        /// to the expected tag. L2Ini413.Decode must also succeed, and its result must be 1000
        /// bytes to 4 MB with a leading Int32 from 3000 to 10000. Decode errors are rewrapped as
        /// IOException.
        /// </summary>
        static void ValidateTable(string path) {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length < 1024 || info.Length > 4 * 1024 * 1024) throw new IOException("Выбери файл SystemMsg.dat размером от 1 КБ до 4 МБ.");
            byte[] header = new byte[28];
            using (FileStream s = info.OpenRead()) s.Read(header, 0, header.Length);
            if (Encoding.Unicode.GetString(header) != "Lineage2Ver413") throw new IOException("Файл не похож на таблицу SystemMsg этого клиента.");
            byte[] bytes; try { bytes = L2Ini413.Decode(File.ReadAllBytes(path)); } catch (Exception e) { throw new IOException("Не удалось прочитать таблицу SystemMsg.", e); }
            if (bytes.Length < 1000 || bytes.Length > 4 * 1024 * 1024 || bytes.Length < 4 || BitConverter.ToInt32(bytes, 0) < 3000 || BitConverter.ToInt32(bytes, 0) > 10000) throw new IOException("Таблица SystemMsg не подходит для этого клиента.");
        }
        internal static void Save(string root, string relative, string source) {
            if (!Paths.Contains(relative, StringComparer.Ordinal)) throw new IOException("Недопустимый вариант SystemMsg.");
            RequireClosed(root); ValidateTable(source);
            Choice previous = Load(root);
            // Refusing a second path while one is recorded keeps the single backup tied to the
            // recorded file.
            if (previous != null && previous.file != relative) throw new IOException("Сначала верни обычный SystemMsg, затем выбери другой вариант.");
            string target = UpdateCore.Safe(root, relative), backup = UpdateCore.Safe(root, Backup), setting = UpdateCore.Safe(root, Setting);
            PatchIntegrity.Asset asset = SignedAsset(root, relative);
            if (!File.Exists(target)) throw new IOException("Файл SystemMsg отсутствует в клиенте.");
            // On a first save the target must still be the signed file, which then becomes the
            // backup. On a repeat save, both the installed user table and the backup must still
            // carry their recorded hashes.
            if (previous == null) {
                if (new FileInfo(target).Length != asset.bytes || Hash(target) != asset.sha256) throw new IOException("Текущий SystemMsg уже изменён. Сначала проверь патч лаунчером.");
                File.Copy(target, backup, true);
            } else if (Hash(target) != previous.sha256 || !File.Exists(backup) || Hash(backup) != previous.originalSha256) throw new IOException("Пользовательский SystemMsg или его резервная копия изменились.");
            // A repeat save is refused if the manifest now signs a different file than the one
            // backed up, because that backup would no longer restore the current signed version.
            if (previous != null && !previous.originalSha256.Equals(asset.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Подписанный SystemMsg обновился. Верни обычный файл и проверь патч перед повторным выбором.");
            string originalHash = previous == null ? asset.sha256 : previous.originalSha256;
            // The temporary files sit beside their targets so File.Replace stays on one volume.
            // The finally block removes any that remain after a failure.
            string temp = target + ".custom-" + Guid.NewGuid().ToString("N") + ".tmp";
            string settingTemp = setting + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] targetBytes = File.ReadAllBytes(target);
            try {
                // The copy is validated and hashed again, so the recorded hash describes the bytes
                // actually installed, not a source that could change after the first check.
                File.Copy(source, temp); ValidateTable(temp); string chosenHash = Hash(temp);
                File.WriteAllText(settingTemp, relative + "\n" + chosenHash + "\n" + originalHash + "\n", new UTF8Encoding(false));
                RequireClosed(root); File.Replace(temp, target, null);
                // If the setting cannot be committed, the target bytes read earlier are written
                // back and the error is rethrown. This keeps the installed table and the setting
                // consistent.
                try { if (File.Exists(setting)) File.Replace(settingTemp, setting, null); else File.Move(settingTemp, setting); } catch { File.WriteAllBytes(target, targetBytes); throw; }
            } finally { if (File.Exists(temp)) File.Delete(temp); if (File.Exists(settingTemp)) File.Delete(settingTemp); }
        }
        /// <summary>
        /// Returns without change when nothing is recorded. The setting is deleted only after the
        /// replace succeeds, so a failure leaves the choice recorded and Restore can run again. The
        /// backup itself is kept.
        /// </summary>
        internal static void Restore(string root) {
            RequireClosed(root); Choice choice = Load(root); if (choice == null) return;
            string target = UpdateCore.Safe(root, choice.file), backup = UpdateCore.Safe(root, Backup);
            if (!File.Exists(backup) || Hash(backup) != choice.originalSha256) throw new IOException("Исходный SystemMsg повреждён; восстанови патч через лаунчер.");
            if (!File.Exists(target) || Hash(target) != choice.sha256) throw new IOException("Пользовательский SystemMsg изменился; сначала проверь файл.");
            string temp = target + ".restore-" + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.Copy(backup, temp); RequireClosed(root); File.Replace(temp, target, null); File.Delete(UpdateCore.Safe(root, Setting)); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Builds a throwaway root with 2048-byte tables that share the header and differ at byte
        /// 100. It checks that the signed file passes, a recorded user table passes in its place,
        /// and a different signed hash, another path or a user table altered at byte 200 are
        /// refused.
        /// </summary>
        internal static void SelfTest() {
            string root = Path.Combine(Path.GetTempPath(), "gs-systemmsg-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(root, "system"));
            string relative = "system/SystemMsg-e.dat", target = UpdateCore.Safe(root, relative);
            byte[] official = new byte[2048], custom = new byte[2048];
            Encoding.Unicode.GetBytes("Lineage2Ver413").CopyTo(official, 0); Encoding.Unicode.GetBytes("Lineage2Ver413").CopyTo(custom, 0);
            official[100] = 17; custom[100] = 42; File.WriteAllBytes(target, official);
            string officialHash = Hash(target);
            if (!MatchesSigned(root, relative, target, official.Length, officialHash)) throw new Exception("Official SystemMsg rejected");
            File.WriteAllBytes(UpdateCore.Safe(root, Backup), official); File.WriteAllBytes(target, custom); string customHash = Hash(target);
            File.WriteAllText(UpdateCore.Safe(root, Setting), relative + "\n" + customHash + "\n" + officialHash + "\n");
            if (!MatchesSigned(root, relative, target, official.Length, officialHash)) throw new Exception("Selected SystemMsg rejected");
            if (MatchesSigned(root, relative, target, official.Length, new string('0', 64))) throw new Exception("Stale signed SystemMsg accepted");
            if (MatchesSigned(root, "system/SystemMsg-ru.dat", target, official.Length, officialHash)) throw new Exception("Other SystemMsg bypassed");
            custom[200] ^= 1; File.WriteAllBytes(target, custom); if (MatchesSigned(root, relative, target, official.Length, officialHash)) throw new Exception("Modified custom SystemMsg accepted");
            // The signed bytes pass again through the direct size-and-hash check, even though the
            // setting still records the user table.
            File.WriteAllBytes(target, official); if (!MatchesSigned(root, relative, target, official.Length, officialHash)) throw new Exception("Official SystemMsg not restorable");
        }
    }
    internal class CustomSystemMsgForm : Form {
        internal CustomSystemMsgForm(string root) {
            Text = FeatureLanguage.IsEnglish ? "Custom SystemMsg" : "Свой SystemMsg"; ClientSize = new Size(560, 230); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(7, 22, 32); ForeColor = Color.White; Font = new Font("Segoe UI", 10);
            Controls.Add(new Label { Text = FeatureLanguage.IsEnglish ? "Choose between the standard IXROVEL chat and the built-in custom preset. Close the game before switching." : "Выбери обычный чат IXROVEL или готовый кастомный вариант. Перед сменой закрой игру.", Left = 20, Top = 15, Width = 520, Height = 48 });
            Controls.Add(new Label { Text = FeatureLanguage.IsEnglish ? "System chat:" : "Системный чат:", Left = 20, Top = 78, Width = 520, Height = 20 });
            ComboBox mode = new ComboBox { Left = 20, Top = 103, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
            mode.Items.AddRange(FeatureLanguage.IsEnglish ? new object[] { "Standard IXROVEL (Von)", "Custom SystemMsg" } : new object[] { "Обычный IXROVEL (Вон)", "SystemMsg кастом" });
            CustomSystemMsg.Choice active = CustomSystemMsg.Load(root);
            // Index 1 is preselected when either a user table is recorded or the preset is active.
            mode.SelectedIndex = active == null && !PresetSystemMsg.Active(root) ? 0 : 1;
            Controls.Add(mode);
            Label hint = new Label { Left = 20, Top = 140, Width = 520, Height = 34 };
            Controls.Add(hint);
            Button apply = new Button { Left = 20, Top = 180, Width = 250, Height = 35 };
            Controls.Add(apply);
            // Called once directly so the hint and button have text before the first selection
            // change.
            Action updateMode = delegate {
                bool custom = mode.SelectedIndex == 1;
                hint.Text = FeatureLanguage.IsEnglish ? (custom ? "Built-in custom system messages. No file selection needed." : "Restores the signed IXROVEL SystemMsg files.") : (custom ? "Готовый кастомный системный чат. Выбирать файл не нужно." : "Восстановит стандартные SystemMsg из патча IXROVEL.");
                apply.Text = FeatureLanguage.IsEnglish ? (custom ? "Use custom chat" : "Use standard chat") : (custom ? "Включить кастомный чат" : "Вернуть обычный чат");
            };
            mode.SelectedIndexChanged += delegate { updateMode(); }; updateMode();
            apply.Click += delegate {
                // The standard option undoes the preset, then any recorded user table. The custom
                // option clears a recorded user table before applying the preset, so the two never
                // stack. Any error shows as a warning and the dialog stays open.
                if (mode.SelectedIndex == 0) {
                    try { PresetSystemMsg.Restore(root); CustomSystemMsg.Restore(root); MessageBox.Show(this, FeatureLanguage.IsEnglish ? "Standard SystemMsg restored. Restart the game." : "Обычный SystemMsg восстановлен. Перезапусти игру."); Close(); } catch (Exception e) { MessageBox.Show(this, e.Message, "SystemMsg", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    return;
                }
                try { CustomSystemMsg.Restore(root); PresetSystemMsg.Apply(root); MessageBox.Show(this, FeatureLanguage.IsEnglish ? "Custom SystemMsg installed. Restart the game." : "Кастомный SystemMsg установлен. Перезапусти игру."); Close(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "SystemMsg", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            Button close = new Button { Text = FeatureLanguage.IsEnglish ? "Close" : "Закрыть", Left = 290, Top = 180, Width = 250, Height = 35 }; close.Click += delegate { Close(); }; Controls.Add(close);
        }
    }
}
