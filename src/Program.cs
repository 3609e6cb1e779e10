/*
 * Dispatches on command-line switches to one-shot modes (applying a launcher update, verifying
 * signed files, diagnostics, self-tests, screenshot previews, toggling numbered icons) and
 * otherwise opens the main launcher window under a named mutex. AnimationOptions reads and
 * rewrites the SkipAnim key of the [Video] section in system/Option.ini, refusing while
 * system/l2.exe is running and writing through a temporary file plus a one-time backup.
 * AnimationOptionsForm loads the current settings into checkboxes and, on Save, first checks that
 * a downloaded manifest parses when switching to the hydro visual variant, then saves the skill
 * visual choice and the animation choice in that order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GhostSentinel
{
    internal static class AnimationOptions
    {
        /// <summary>
        /// Walks the lines tracking whether the current section is [Video], and only there accepts
        /// a SkipAnim line whose value is exactly 0 or 1. The last such line wins, and any other
        /// value is ignored. A missing key gives false. For
        /// "[Video]\nSkipAnim=1\n[Game]\nSkipAnim=0" the result is true, because the second key is
        /// outside [Video].
        /// </summary>
        internal static bool ReadSkip(string text)
        {
            bool video = false, found = false;
            // Splitting on \r?\n accepts both CRLF and LF files.
            foreach (string raw in System.Text.RegularExpressions.Regex.Split(text, @"\r?\n"))
            {
                string line = raw.Trim();
                // Any header ends the current section, so a repeated [Video] header later in the
                // file is scanned again.
                if (line.StartsWith("[")) video = line.Equals("[Video]", StringComparison.OrdinalIgnoreCase);
                else if (video)
                {
                    var match = System.Text.RegularExpressions.Regex.Match(line, @"^SkipAnim\s*=\s*([01])\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (match.Success) found = match.Groups[1].Value == "1";
                }
            }
            return found;
        }
        /// <summary>
        /// Rebuilds the file line by line, keeping original untrimmed lines and matching on trimmed
        /// copies. Exactly one SkipAnim is emitted for the whole file: in place of the first
        /// SkipAnim inside a [Video] section, or at the end of the first [Video] section that has
        /// none. Later SkipAnim lines inside [Video] are dropped, and keys in other sections are
        /// kept.
        /// </summary>
        internal static string MergeSkip(string text, bool skip)
        {
            // Change only the Video key; preserve every other setting and section.
            bool video = false, inserted = false, hasVideo = false;
            var lines = new System.Collections.Generic.List<string>();
            foreach (string raw in System.Text.RegularExpressions.Regex.Split(text, @"\r?\n"))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    // Leaving a [Video] section that had no SkipAnim puts the key before the next
                    // header, so it stays inside that section.
                    if (video && !inserted) { lines.Add("SkipAnim=" + (skip ? "1" : "0")); inserted = true; }
                    video = line.Equals("[Video]", StringComparison.OrdinalIgnoreCase);
                    if (video) hasVideo = true;
                }
                if (video && System.Text.RegularExpressions.Regex.IsMatch(line, @"^SkipAnim\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // The first matching key is replaced in place, and the continue drops the
                    // original line and any later duplicates in [Video] sections.
                    if (!inserted) { lines.Add("SkipAnim=" + (skip ? "1" : "0")); inserted = true; }
                    continue;
                }
                lines.Add(raw);
            }
            // Covers a file whose last section is [Video] and has no SkipAnim, where no following
            // header triggers the insertion above.
            if (video && !inserted) lines.Add("SkipAnim=" + (skip ? "1" : "0"));
            // The check runs after the rebuild, but nothing is written when it throws, because
            // callers only use the returned text.
            if (!hasVideo) throw new IOException("В Option.ini отсутствует раздел [Video].");
            // Joins with CRLF and collapses trailing newlines into a single CRLF.
            // "[Video]\nSkipAnim=0\n" with skip true becomes "[Video]\r\nSkipAnim=1\r\n".
            return string.Join("\r\n", lines).TrimEnd('\r', '\n') + "\r\n";
        }
        internal static bool Load(string root)
        {
            // A missing file is reported as an IOException rather than read as false, so the form
            // cannot show a default for a client without the file.
            string path = UpdateCore.Safe(root, "system/Option.ini");
            if (!File.Exists(path)) throw new IOException("Не найден system/Option.ini.");
            return ReadSkip(File.ReadAllText(path, System.Text.Encoding.UTF8));
        }
        internal static void Save(string root, bool skip)
        {
            // The game check runs here before any read and again just before the swap, narrowing
            // the window in which the game could start mid-change.
            string game = UpdateCore.Safe(root, "system/l2.exe");
            if (GuardLauncher.GameRunning(game)) throw new IOException("Закрой эту игру перед сменой анимаций.");
            string path = UpdateCore.Safe(root, "system/Option.ini");
            if (!File.Exists(path)) throw new IOException("Не найден system/Option.ini.");
            byte[] beforeBytes = File.ReadAllBytes(path);
            // Any zero byte, as in UTF-16 text, rejects the file before UTF-8 decoding could
            // garble it and the merge rewrite it.
            if (System.Linq.Enumerable.Any(beforeBytes, delegate(byte b) { return b == 0; })) throw new IOException("Неизвестный формат Option.ini.");
            string merged = MergeSkip(System.Text.Encoding.UTF8.GetString(beforeBytes), skip);
            // A GUID-named temp file beside the target keeps File.Replace on the same volume and
            // avoids clashing with another save.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backup = UpdateCore.Safe(root, "system/Option.ini.before-animation-setting");
            try
            {
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(temp, merged, new System.Text.UTF8Encoding(false));
                if (GuardLauncher.GameRunning(game)) throw new IOException("Игра запущена во время изменения анимаций.");
                // The backup is created only once, so it keeps the content from before the first
                // change even after many saves.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, beforeBytes);
                // File.Replace swaps the temp file into place without an extra backup file. On
                // success the temp file is gone, so the finally block deletes it only after a
                // failure.
                File.Replace(temp, path, null);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Checks that merging true sets the [Video] key while TextureDetail, IsUseEffect and the
        /// SkipAnim=7 under [Game] survive. It then checks that merging false reads back as false.
        /// It throws on either failure.
        /// </summary>
        internal static void SelfTest()
        {
            string input = "[Video]\r\nTextureDetail=0\r\nSkipAnim=0\r\nIsUseEffect=True\r\n[Game]\r\nSkipAnim=7\r\n";
            string changed = MergeSkip(input, true);
            if (!ReadSkip(changed) || !changed.Contains("TextureDetail=0") || !changed.Contains("IsUseEffect=True") || !changed.Contains("[Game]\r\nSkipAnim=7"))
                throw new Exception("Animation option preservation failed");
            if (ReadSkip(MergeSkip(changed, false))) throw new Exception("Animation option reversal failed");
        }
    }

    internal class AnimationOptionsForm : Form
    {
        private readonly string root;
        /// <summary>
        /// middleView is display-only: it is fixed as checked and disabled, and the Save handler
        /// never reads it.
        /// </summary>
        private readonly CheckBox skip = new CheckBox(), divzHydro = new CheckBox(), middleView = new CheckBox();
        internal AnimationOptionsForm(string client)
        {
            root = client;
            Text = FeatureLanguage.IsEnglish ? "Animations and controls" : "Анимации и управление";
            ClientSize = new System.Drawing.Size(580, 505);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = System.Drawing.Color.FromArgb(7, 22, 32);
            ForeColor = System.Drawing.Color.FromArgb(226, 241, 247);
            Font = new System.Drawing.Font("Segoe UI", 10);
            Label title = new Label { Text = FeatureLanguage.IsEnglish ? "Animation detail" : "Детализация анимаций", Left = 28, Top = 22, Width = 510, Height = 34, Font = new System.Drawing.Font("Segoe UI Semibold", 16), ForeColor = System.Drawing.Color.FromArgb(112, 212, 237) };
            skip.Text = FeatureLanguage.IsEnglish ? "Skip some animation frames" : "Пропускать часть кадров анимации";
            skip.SetBounds(30, 75, 510, 32);
            // A null root leaves the box unchecked without touching the disk. Otherwise an
            // exception from Load, such as a missing Option.ini, escapes the constructor.
            skip.Checked = root != null && AnimationOptions.Load(root);
            Label help = new Label { Text = FeatureLanguage.IsEnglish
                ? "May reduce animation load. Textures, spell effects, domes and their colors stay enabled. Restart the game to apply."
                : "Может снизить нагрузку от анимаций. Текстуры, эффекты навыков и цветные купола остаются включёнными. Для применения перезапусти игру.", Left = 30, Top = 115, Width = 510, Height = 66, ForeColor = System.Drawing.Color.FromArgb(190, 222, 234) };
            divzHydro.Text = FeatureLanguage.IsEnglish ? "Simplified Hydro Blast and Aqua Splash" : "Упрощённые Hydro Blast и Aqua Splash";
            divzHydro.SetBounds(30, 199, 510, 32);
            // Checked only when the stored skill visual value is exactly "sysavia-hydro".
            divzHydro.Checked = root != null && SkillVisualOptions.Load(root) == "sysavia-hydro";
            Label visual = new Label { Text = FeatureLanguage.IsEnglish
                ? "New Prominence, Hurricane and Hydro Blast effects are active. Aqua Splash has an alternate effect. This option switches the two water effects to compact projectiles on your next Play."
                : "Новые эффекты Prominence, Hurricane и Hydro Blast включены. Aqua Splash использует альтернативный эффект. Эта опция переключает два водных навыка на компактные снаряды при следующем запуске.", Left = 30, Top = 237, Width = 510, Height = 68, ForeColor = System.Drawing.Color.FromArgb(190, 222, 234) };
            Label camera = new Label { Text = FeatureLanguage.IsEnglish ? "View controls" : "Управление обзором", Left = 30, Top = 313, Width = 510, Height = 27, Font = new System.Drawing.Font("Segoe UI Semibold", 12), ForeColor = System.Drawing.Color.FromArgb(112, 212, 237) };
            middleView.Text = FeatureLanguage.IsEnglish ? "See through walls: always on (click the wheel)" : "Просмотр сквозь стены: всегда включён (нажать на колёсико)";
            middleView.SetBounds(30, 345, 510, 32); middleView.Checked = true; middleView.Enabled = false;
            Label cameraHelp = new Label { Text = FeatureLanguage.IsEnglish
                ? "Each middle click toggles the environment view. Scrolling still zooms the camera. Restart the game to apply."
                : "Каждое нажатие колёсика переключает видимость окружения. Прокрутка по-прежнему меняет масштаб камеры. Для применения перезапусти игру.", Left = 30, Top = 382, Width = 510, Height = 56, ForeColor = System.Drawing.Color.FromArgb(190, 222, 234) };
            GhostFlatButton save = new GhostFlatButton { Text = FeatureLanguage.IsEnglish ? "Save" : "Сохранить", Left = 310, Top = 452, Width = 110, Height = 39 }, cancel = new GhostFlatButton { Text = FeatureLanguage.IsEnglish ? "Close" : "Закрыть", Left = 432, Top = 452, Width = 110, Height = 39 };
            // The button is disabled for the whole async handler so a second click cannot start an
            // overlapping save while the download is awaited.
            save.Click += async delegate
            {
                save.Enabled = false;
                try
                {
                    // The package check runs only when switching to sysavia-hydro. Task.Run keeps the
                    // download off the UI thread.
                    if (root != null && divzHydro.Checked && SkillVisualOptions.Load(root) != "sysavia-hydro")
                    {
                        // Any failure, whether in the download or in ParseEnvelope, is rethrown as
                        // a localized IOException with the original exception kept as the inner
                        // one, so neither option is saved.
                        try { await System.Threading.Tasks.Task.Run(delegate { PatchIntegrity.ParseEnvelope(System.Text.Encoding.UTF8.GetString(LicenseClient.DownloadVariant("manifest", 131072, "sysavia-hydro"))); }); }
                        catch (Exception exception) { throw new IOException(FeatureLanguage.IsEnglish ? "The Hydro visual package is not available yet. Try again after the patch update." : "Визуальный пакет Hydro пока недоступен. Повтори после обновления патча.", exception); }
                    }
                    // The visual choice is saved before the animation one. If
                    // AnimationOptions.Save then throws, for example because the game is running,
                    // the visual choice already written stays and the dialog remains open.
                    SkillVisualOptions.Save(root, divzHydro.Checked ? "sysavia-hydro" : "original");
                    AnimationOptions.Save(root, skip.Checked);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception exception) { MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { if (!IsDisposed) save.Enabled = true; }
            };
            cancel.Click += delegate { Close(); };
            Controls.Add(title); Controls.Add(skip); Controls.Add(help); Controls.Add(divzHydro); Controls.Add(visual); Controls.Add(camera); Controls.Add(middleView); Controls.Add(cameraHelp); Controls.Add(save); Controls.Add(cancel);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Setting an explicit AppUserModelID makes the taskbar group the launcher's windows under
        /// that ID.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        [STAThread]
        private static int Main(string[] args)
        {
            // Assignment replaces the protocol set for ServicePointManager-based connections in
            // this process, before any mode can reach the network.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                // The whole argument array is passed on, and its return value becomes the process
                // exit code.
                if (args.Length > 0 && args[0] == "--apply-launcher") return LauncherUpdate.Apply(args);
                // The outcome goes to verify-result.txt next to the executable. Exit code 0 means
                // all files passed and 21 means a failure, whose message is written to the file.
                if (args.Length == 2 && args[0] == "--verify-only")
                {
                    string result = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verify-result.txt");
                    try { int count = PatchIntegrity.Verify(args[1]); File.WriteAllText(result, "PASS: " + count + " signed files"); return 0; }
                    catch (Exception exception) { File.WriteAllText(result, "FAIL: " + exception.Message); return 21; }
                }
                if (args.Length == 2 && args[0] == "--diagnostics")
                {
                    string result = LocalDiagnostics.Save(args[1]);
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics-result.txt"), result);
                    return 0;
                }
                // Each SelfTest throws on failure, which lands in the outer catch with exit code
                // 1. If they all pass, the exit code comes from Tests.Run.
                if (args.Length == 1 && args[0] == "--self-test")
                {
                    FeaturePreferences.SelfTest();
                    AnimationOptions.SelfTest();
                    SkillVisualOptions.SelfTest();
                    CustomSystemMsg.SelfTest();
                    L2Ini413.SelfTest();
                    MiddleButtonOptions.SelfTest();
                    NumberedIcons.SelfTest();
                    FeatureLanguage.SelfTest();
                    FeatureLanguage.SelfTestOpenLauncher();
                    using (FeatureSettingsForm form = new FeatureSettingsForm(null)) { form.CheckDescriptions(); }
                    using (QuickStartForm guide = new QuickStartForm()) { guide.CheckSteps(); }
                    using (GuideDetailForm detail = new GuideDetailForm()) { if (!detail.HasPoster) throw new Exception("Illustrated guide is missing"); }
                    return Tests.Run();
                }
                // The form is shown but no message loop runs. DrawToBitmap captures it into the
                // image path given as the second argument.
                if (args.Length == 2 && (args[0] == "--settings-preview" || args[0] == "--settings-preview-en"))
                {
                    if (args[0] == "--settings-preview-en") FeatureLanguage.PreviewEnglish();
                    Application.EnableVisualStyles();
                    using (FeatureSettingsForm form = new FeatureSettingsForm(null))
                    {
                        form.Show();
                        using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                            image.Save(args[1]);
                        }
                        form.Close();
                    }
                    return 0;
                }
                if (args.Length == 2 && (args[0] == "--guide-preview" || args[0] == "--guide-preview-en"))
                {
                    if (args[0] == "--guide-preview-en") FeatureLanguage.PreviewEnglish();
                    Application.EnableVisualStyles();
                    using (QuickStartForm form = new QuickStartForm())
                    {
                        form.Show();
                        using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                            image.Save(args[1]);
                        }
                        form.Close();
                    }
                    return 0;
                }
                // Switches the language and rewrites the switch so the pair loop below treats it
                // as an ordinary --preview.
                if (args.Length == 2 && args[0] == "--preview-en") { FeatureLanguage.PreviewEnglish(); args[0] = "--preview"; }
                // After a launcher update the process restarts with no arguments, so it goes
                // through normal startup.
                if (args.Length == 1 && args[0] == "--launcher-updated") args = new string[0];
                if (args.Length == 2 && (args[0] == "--numbered-icons-on" || args[0] == "--numbered-icons-off"))
                {
                    NumberedIcons.Apply(args[1], args[0] == "--numbered-icons-on");
                    return 0;
                }
                string clientRoot = null, expectedSigningKey = null, preview = null;
                // A single existing directory argument, such as a folder dropped onto the
                // executable, is taken as the client root.
                if (args.Length == 1 && Directory.Exists(args[0])) { clientRoot = args[0]; args = new string[0]; }
                // The remaining arguments must be name/value pairs. An unknown name throws, and a
                // repeated name takes the later value.
                if (args.Length % 2 != 0) throw new ArgumentException("Некорректный ярлык лаунчера. Открой GhostSentinel.exe напрямую и выбери папку игры.");
                for (int i = 0; i < args.Length; i += 2)
                {
                    if (args[i] == "--client" || args[i] == "--client-root" || args[i] == "-ClientRoot") clientRoot = args[i + 1];
                    else if (args[i] == "--preview") preview = args[i + 1];
                    else throw new ArgumentException("Некорректный параметр ярлыка: " + args[i] + ". Открой GhostSentinel.exe напрямую и выбери папку игры.");
                }
                bool created;
                // The mutex is created already owned. Preview runs use a separate name, so a
                // screenshot can be taken while the launcher is open. The Local\ prefix scopes the
                // lock to the current session.
                using (Mutex mutex = new Mutex(true, preview == null ? @"Local\GhostSentinel-Licensed-Launcher" : @"Local\GhostSentinel-Launcher-Preview", out created))
                {
                    // A second instance exits with code 2 after telling the user.
                    if (!created)
                    {
                        MessageBox.Show("Лаунчер уже открыт.", "GhostSentinel");
                        return 2;
                    }
                    // Set before any window exists, so the main form picks up the ID. The returned
                    // HRESULT is ignored.
                    SetCurrentProcessExplicitAppUserModelID("GhostSentinel.Exclusive.Native");
                    Application.EnableVisualStyles();
                    // Must run before the first window is created, otherwise WinForms throws
                    // InvalidOperationException.
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (MainForm form = new MainForm(clientRoot, expectedSigningKey, preview != null))
                    {
                        // Preview mode shows the form, lets it fill in sample content, forces a
                        // repaint so the capture includes that content, saves the image and closes
                        // without a message loop.
                        if (preview != null)
                        {
                            form.Show();
                            form.Preview();
                            form.Refresh();
                            using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(form.Width, form.Height))
                            {
                                form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                                image.Save(preview);
                            }
                            form.Close();
                        }
                        else Application.Run(form);
                    }
                }
                return 0;
            }
            catch (Exception exception)
            {
                // Every mode except verify-only, which catches its own errors, reports failures
                // through this dialog with exit code 1.
                MessageBox.Show(exception.Message, "GhostSentinel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
