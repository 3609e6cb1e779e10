/*
 * Shows a borderless settings dialog for one game client folder, in which display preferences are
 * held as an integer array. The array is loaded from FeaturePreferences, or from its defaults when
 * there is no folder or file, and is spread over steppers and checkboxes. Save writes the array
 * back in the same slot order. The constructor builds every control with a first layout, then
 * ApplyDarkLayout moves and restyles it and adds headings and extra actions, and BindDescriptions
 * attaches hover help. Other buttons act on the client folder directly and do nothing when the
 * folder path is null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GhostSentinel {
    internal class FeatureSettingsForm : Form {
        /// <summary>
        /// Client folder path. When it is null, every folder-backed action returns early or is
        /// disabled, and Save does nothing and leaves the dialog open.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// One tooltip instance is shared by every control bound in BindDescriptions and is
        /// disposed in Dispose.
        /// </summary>
        private readonly ToolTip hints = new ToolTip { InitialDelay = 350, ReshowDelay = 100, AutoPopDelay = 12000, ShowAlways = true };
        /// <summary>
        /// sizes hold preference slots 0 to 2 and damageSize holds slot 6. The eight checkboxes
        /// hold slots 3, 4, 5, 7, 8, 9, 10 and 11. brand is an owned bitmap copy. The two user32
        /// imports exist only for DragHeader.
        /// </summary>
        private readonly GhostStepper[] sizes = new GhostStepper[3]; private readonly GhostStepper damageSize = new GhostStepper(); private readonly CheckBox detached = new CheckBox(), timers = new CheckBox(), damageIcons = new CheckBox(), damageStyle = new CheckBox(), smallDamage = new CheckBox(), hotSprings = new CheckBox(), lootFeed = new CheckBox(), equipmentAlert = new CheckBox(); private readonly Image brand; [DllImport("user32.dll")] private static extern bool ReleaseCapture(); [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wparam, IntPtr lparam);
        internal FeatureSettingsForm(string client) {
            this.root = client; Text = "GhostSentinel · Visual settings"; ClientSize = new Size(920, 740); FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(7, 22, 32); ForeColor = Color.FromArgb(226, 241, 247); DoubleBuffered = true;
            // The resource image is copied into a new Bitmap because GDI+ images made with
            // Image.FromStream need their stream kept open. The copy lets both the stream and the
            // temporary image be disposed here. A missing resource leaves brand null, and painting
            // then skips the logo.
            using (Stream logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png")) {
                if (logo != null) { using (Image image = Image.FromStream(logo)) { brand = new Bitmap(image); } }
            }
            // Defaults is cloned so edits never touch the shared array. When the preferences file
            // exists, the whole array is replaced by what Read returns.
            int[] values = (int[])FeaturePreferences.Defaults.Clone(); if (root != null) { string path = FeaturePreferences.RequireTestClient(root); if (File.Exists(path)) { values = FeaturePreferences.Read(File.ReadAllText(path)); } }
            string[] labels = { "Target debuff icons", "Party debuff icons", "Force-charge icon" };
            // Rows are 42 px apart, so labels sit at tops 24, 66 and 108, and each stepper sits 4
            // px higher to line up. ApplyDarkLayout later moves all of these.
            for (int i = 0; i < 3; i++) {
                Label label = new Label { Text = labels[i], AutoSize = true, Left = 20, Top = 24 + i * 42 };
                // Each stepper takes its range from the matching FeaturePreferences.Min and Max
                // entry and steps by 4.
                Controls.Add(label); sizes[i] = new GhostStepper { Left = 310, Top = 20 + i * 42, Width = 120, Minimum = FeaturePreferences.Min[i], Maximum = FeaturePreferences.Max[i], Increment = 4, Value = values[i] }; Controls.Add(sizes[i]);
            }
            // The damage icon range of 16 to 64 is fixed here rather than taken from
            // FeaturePreferences. It reads slot 6, which sits between the checkbox slots.
            Controls.Add(new Label { Text = "Damage-skill icon size", Left = 20, Top = 150, Width = 260, Height = 28 }); damageSize.SetBounds(310, 146, 120, 28); damageSize.Minimum = 16; damageSize.Maximum = 64; damageSize.Increment = 4; damageSize.Value = values[6]; Controls.Add(damageSize);
            // A checkbox is ticked only when its slot is exactly 1. Any other stored value shows
            // as unticked and is saved back as 0.
            detached.Text = "Detached, draggable force-charge icon"; detached.SetBounds(20, 188, 470, 28); detached.Checked = values[3] == 1; Controls.Add(detached);
            timers.Text = "Readable target-debuff timers"; timers.SetBounds(20, 224, 470, 28); timers.Checked = values[4] == 1; Controls.Add(timers);
            damageIcons.Text = "Skill icons by recent-cast timing"; damageIcons.SetBounds(20, 260, 470, 28); damageIcons.Checked = values[5] == 1; Controls.Add(damageIcons);
            damageStyle.Text = "Clear damage numbers (off = original style)"; damageStyle.SetBounds(20, 296, 470, 28); damageStyle.Checked = values[7] == 1; Controls.Add(damageStyle);
            smallDamage.Text = "Small hits: hide icons below 100, numbers below 50"; smallDamage.SetBounds(20, 332, 480, 28); smallDamage.Checked = values[8] == 1; Controls.Add(smallDamage);
            hotSprings.Text = "Hot Springs as buffs (restart game)"; hotSprings.SetBounds(20, 404, 470, 28); hotSprings.Checked = values[9] == 1; Controls.Add(hotSprings);
            lootFeed.Text = "Received loot list"; lootFeed.SetBounds(20, 440, 470, 28); lootFeed.Checked = values[10] == 1; Controls.Add(lootFeed);
            equipmentAlert.Text = "Equipment received alert"; equipmentAlert.SetBounds(20, 476, 470, 28); equipmentAlert.Checked = values[11] == 1; Controls.Add(equipmentAlert);
            // This checkbox is not part of the saved array. Its state is read from and written to
            // the client's texture package through NumberedIcons, and takes effect on every
            // toggle.
            CheckBox numbers = new CheckBox { Text = "Numbered melody icons (apply immediately)", Left = 20, Top = 368, Width = 470, Height = 28 };
            // numberState remembers the last state that was applied successfully. changing
            // suppresses the handler while a failed toggle is reverted.
            bool numberState = false, changing = false;
            // If the state cannot be read, the box is disabled and relabelled. With no client
            // folder it stays unticked.
            try { if (root != null) { numberState = NumberedIcons.Enabled(root); } numbers.Checked = numberState; } catch { numbers.Enabled = false; numbers.Text = "Numbered icons: incompatible client texture package"; }
            // Example: the user ticks the box and Apply throws. changing becomes true, Checked
            // returns to false, which re-enters this handler and returns at once, then changing
            // clears and the warning is shown. Without the guard, the revert would call Apply
            // again.
            numbers.CheckedChanged += delegate { if (changing || root == null) return; try { NumberedIcons.Apply(root, numbers.Checked); numberState = numbers.Checked; } catch (Exception ex) { changing = true; numbers.Checked = numberState; changing = false; MessageBox.Show(this, FeatureLanguage.Convert(ex.Message), FeatureLanguage.Convert("Numbered icons"), MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            Controls.Add(numbers);
            // ApplyDarkLayout finds this note by its opening words and hides it.
            Controls.Add(new Label { Text = "Timing can associate a delayed hit with a newer cast.\nClose the game before saving launcher settings.\nIn game, GS applies sizes and damage options live.", Left = 20, Top = 520, Width = 470, Height = 72, ForeColor = Color.FromArgb(65, 91, 117) });
            // The array order must match the slots the constructor reads: 0 to 2 sizes, 3
            // detached, 4 timers, 5 damageIcons, 6 damageSize, 7 damageStyle, 8 smallDamage, 9
            // hotSprings, 10 lootFeed and 11 equipmentAlert. A failed save keeps the dialog open
            // with a warning.
            GhostFlatButton save = new GhostFlatButton { Text = "Save", Left = 272, Top = 606, Width = 96, Height = 32 }; save.Click += delegate { try { if (root == null) return; FeaturePreferences.Save(root, new int[] { sizes[0].Value, sizes[1].Value, sizes[2].Value, detached.Checked ? 1 : 0, timers.Checked ? 1 : 0, damageIcons.Checked ? 1 : 0, damageSize.Value, damageStyle.Checked ? 1 : 0, smallDamage.Checked ? 1 : 0, hotSprings.Checked ? 1 : 0, lootFeed.Checked ? 1 : 0, equipmentAlert.Checked ? 1 : 0 }); DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { MessageBox.Show(this, FeatureLanguage.Convert(ex.Message), FeatureLanguage.Convert("Settings"), MessageBoxButtons.OK, MessageBoxIcon.Warning); } }; Controls.Add(save);
            // DialogResult.Cancel closes the modal dialog without saving. Registering it as
            // CancelButton makes Escape do the same.
            Button close = new GhostFlatButton { Text = "Close", Left = 378, Top = 606, Width = 96, Height = 32, DialogResult = DialogResult.Cancel }; Controls.Add(close); CancelButton = close;
            // Reset changes only the controls, and nothing is stored until Save. Only the three
            // sizes come from Defaults, while the other values are written out here. The
            // numbered-icons box is left alone because it applies on its own.
            GhostFlatButton reset = new GhostFlatButton { Text = "Reset", Left = 20, Top = 606, Width = 96, Height = 32 }; reset.Click += delegate { for (int i = 0; i < 3; i++) { sizes[i].Value = FeaturePreferences.Defaults[i]; } damageSize.Value = 32; detached.Checked = false; timers.Checked = true; damageIcons.Checked = true; damageStyle.Checked = true; smallDamage.Checked = false; hotSprings.Checked = false; lootFeed.Checked = true; equipmentAlert.Checked = true; }; Controls.Add(reset);
            GhostFlatButton shortcut = new GhostFlatButton { Text = "Create desktop shortcut for this client", Left = 20, Top = 660, Width = 454, Height = 28 }; shortcut.Click += delegate { try { if (root == null) return; FeatureShortcut.Create(root); MessageBox.Show(this, FeatureLanguage.Convert("Created GhostSentinel on your desktop."), FeatureLanguage.Convert("Shortcut")); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }; Controls.Add(shortcut);
            // UpdateCore is built with the folder and null or false extra arguments just to call
            // RestoreLast. On success the dialog closes without setting DialogResult, so a modal
            // caller does not see OK.
            GhostFlatButton rollback = new GhostFlatButton { Text = "Restore previous patch", Left = 20, Top = 700, Width = 220, Height = 28 }; rollback.Click += delegate { try { if (root == null) return; new UpdateCore(root, null, null, false).RestoreLast(); MessageBox.Show(this, FeatureLanguage.Convert("Previous patch restored.")); Close(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "GhostSentinel"); } }; Controls.Add(rollback);
            // The message box shows whatever text LocalDiagnostics.Save returns.
            GhostFlatButton report = new GhostFlatButton { Text = "Save diagnostic report", Left = 254, Top = 700, Width = 220, Height = 28 }; report.Click += delegate { try { if (root != null) { MessageBox.Show(this, LocalDiagnostics.Save(root)); } } catch (Exception ex) { MessageBox.Show(this, ex.Message, "GhostSentinel"); } }; Controls.Add(report);
            // ApplyDarkLayout runs after every control above exists, because it walks Controls and
            // finds labels by the exact English texts set in this constructor.
            ApplyDarkLayout(numbers, save, close, reset, shortcut, rollback, report); FeatureLanguage.Attach(this);
        }
        private void ApplyDarkLayout(CheckBox numbers, Button save, Button close, Button reset, Button shortcut, Button rollback, Button report) {
            // Styling covers only the controls present at this point. Buttons added later in this
            // method, such as customMsg and animations, get StyleButton separately. Save is the
            // only primary button.
            foreach (Control control in this.Controls) { if (control is Label || control is CheckBox) { control.BackColor = Color.Transparent; control.ForeColor = Color.FromArgb(221, 237, 243); } Button button = control as Button; if (button != null) { StyleButton(button, button == save); } }
            // Two centered theme columns with enough separation between settings.
            string[] rowLabels = { "Target debuff icons", "Party debuff icons", "Force-charge icon", "Damage-skill icon size" };
            // Labels are matched by exact text, the same list BindDescriptions uses. Rows move to
            // tops 131, 175, 219 and 263, 44 px apart.
            for (int row = 0; row < rowLabels.Length; row++) { foreach (Control control in this.Controls) { if (control is Label && control.Text == rowLabels[row]) { control.SetBounds(44, 131 + row * 44, 270, 29); } } }
            // Steppers sit 1 px above their labels. damageSize at 262 continues the same 44 px
            // step as a fourth row.
            for (int i = 0; i < 3; i++) { sizes[i].SetBounds(331, 130 + i * 44, 100, 31); } damageSize.SetBounds(331, 262, 100, 31);
            // The left column stacks the checkboxes 42 px apart from 348 to 558, with the
            // numbered-icons box last.
            detached.SetBounds(44, 348, 385, 34); timers.SetBounds(44, 390, 385, 34); damageIcons.SetBounds(44, 432, 385, 34); damageStyle.SetBounds(44, 474, 385, 34); smallDamage.SetBounds(44, 516, 385, 34); numbers.SetBounds(44, 558, 385, 34);
            hotSprings.SetBounds(485, 145, 388, 36); lootFeed.SetBounds(485, 189, 388, 36); equipmentAlert.SetBounds(485, 233, 388, 36);
            foreach (Control control in Controls) { if (control is Label && control.Text.StartsWith("Timing can associate")) { control.Visible = false; } }
            // The second shortcut bound narrows it to 190 px, which frees the right half of the
            // row for customMsg at x 685.
            shortcut.SetBounds(485, 472, 390, 39); rollback.SetBounds(485, 522, 390, 39); report.SetBounds(485, 572, 390, 39);
            shortcut.SetBounds(485, 472, 190, 39); shortcut.Text = FeatureLanguage.IsEnglish ? "Create shortcut" : "Создать ярлык";
            // The custom SystemMsg dialog is created only when a client folder exists and is
            // disposed when it closes.
            GhostFlatButton customMsg = new GhostFlatButton { Text = FeatureLanguage.IsEnglish ? "Custom SystemMsg" : "Свой SystemMsg", Left = 685, Top = 472, Width = 190, Height = 39 };
            customMsg.Click += delegate {
                try { if (root != null) { using (CustomSystemMsgForm form = new CustomSystemMsgForm(root)) { form.ShowDialog(this); } } }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "SystemMsg", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            // The button is styled here because it is added after the styling loop above.
            customMsg.Enabled = root != null; StyleButton(customMsg, false); this.Controls.Add(customMsg);
            // These buttons are disabled with no folder, and their handlers also return on a null
            // root.
            shortcut.Enabled = rollback.Enabled = report.Enabled = root != null;
            reset.SetBounds(35, 682, 150, 43); save.SetBounds(604, 682, 130, 43); close.SetBounds(750, 682, 130, 43);
            // The window has no border, so this title label and the top strip of the form serve as
            // the drag handle.
            Label title = new Label { Text = "GhostSentinel · Настройки отображения", Left = 76, Top = 18, Width = 765, Height = 33, Font = new Font("Segoe UI Semibold", 16F), ForeColor = Color.White, BackColor = Color.Transparent };
            Controls.Add(title); title.MouseDown += new MouseEventHandler(DragHeader);
            // This button stands in for the system close box, which a FormBorderStyle of None
            // removes.
            GhostButton closeMark = new GhostButton { Text = "×", BackColor = Color.FromArgb(14, 53, 72) }; closeMark.SetBounds(875, 17, 30, 30); closeMark.Click += delegate { Close(); }; Controls.Add(closeMark);
            Controls.Add(new Label { Text = "Размеры и индикаторы", Left = 44, Top = 97, Width = 360, Height = 28, Font = new Font("Segoe UI Semibold", 12F), ForeColor = Color.FromArgb(112, 212, 237), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "Поведение в бою", Left = 44, Top = 310, Width = 360, Height = 28, Font = new Font("Segoe UI Semibold", 12F), ForeColor = Color.FromArgb(112, 212, 237), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = FeatureLanguage.IsEnglish ? "Bohpts target markers are enabled" : "Стандартные маркеры цели Bohpts включены", Left = 44, Top = 600, Width = 390, Height = 34, ForeColor = Color.FromArgb(190, 222, 234), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "Эффекты и уведомления", Left = 485, Top = 97, Width = 380, Height = 28, Font = new Font("Segoe UI Semibold", 12F), ForeColor = Color.FromArgb(112, 212, 237), BackColor = Color.Transparent });
            // The card starts with a generic hint. The handlers added in BindDescriptions
            // overwrite it with a control's title and text on hover or focus.
            GhostHelpCard helpCard = new GhostHelpCard { Left = 483, Top = 286, Width = 394, Height = 132 };
            helpCard.ShowInfo(FeatureLanguage.IsEnglish ? "HELP" : "ПОДСКАЗКА", FeatureLanguage.IsEnglish ? "Point to a setting to see what it changes." : "Наведите курсор на настройку, чтобы узнать, на что она влияет.", "info"); Controls.Add(helpCard);
            Controls.Add(new Label { Text = "Обслуживание", Left = 485, Top = 436, Width = 380, Height = 28, Font = new Font("Segoe UI Semibold", 12F), ForeColor = Color.FromArgb(112, 212, 237), BackColor = Color.Transparent });
            GhostFlatButton animations = new GhostFlatButton { Text = FeatureLanguage.IsEnglish ? "Animations and controls" : "Анимации и управление", Left = 485, Top = 615, Width = 390, Height = 37 };
            // root is passed as is. The button is disabled when it is null, so a click only
            // happens with a folder.
            animations.Click += delegate { try { using (AnimationOptionsForm form = new AnimationOptionsForm(root)) { form.ShowDialog(this); } } catch (Exception ex) { MessageBox.Show(this, ex.Message, FeatureLanguage.IsEnglish ? "Animations and controls" : "Анимации и управление", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            animations.Enabled = root != null; StyleButton(animations, false); Controls.Add(animations);
            // Binding needs helpCard to exist and needs the shortcut label already shortened, so
            // it comes last.
            BindDescriptions(helpCard, numbers, shortcut, rollback, report);
            // Mouse presses on the form background also go through DragHeader, which limits
            // dragging to the header band.
            this.MouseDown += new MouseEventHandler(DragHeader);
        }
        private void BindDescriptions(GhostHelpCard helpCard, CheckBox numbers, Button shortcut, Button rollback, Button report) {
            // The language is chosen once, at bind time, so later language changes do not update
            // these texts. AccessibleDescription is what CheckDescriptions counts, and the same
            // text feeds the tooltip and the help card.
            Action<Control, string, string, string, string, string> bind = delegate(Control control, string titleRu, string titleEn, string ru, string en, string kind) {
                string value = FeatureLanguage.IsEnglish ? en : ru; string title = FeatureLanguage.IsEnglish ? titleEn : titleRu; control.AccessibleDescription = value; hints.SetToolTip(control, value);
                control.MouseEnter += delegate { helpCard.ShowInfo(title, value, kind); };
                control.GotFocus += delegate { helpCard.ShowInfo(title, value, kind); };
            };
            string[] rowLabels = { "Target debuff icons", "Party debuff icons", "Force-charge icon", "Damage-skill icon size" };
            string[] titlesRu = { "ДЕБАФФЫ ЦЕЛИ", "ДЕБАФФЫ ГРУППЫ", "ЗАРЯДЫ", "ЗНАЧОК УРОНА" };
            string[] titlesEn = { "TARGET DEBUFFS", "PARTY DEBUFFS", "CHARGES", "DAMAGE ICON" };
            string[] ru = { "Размер иконок отрицательных эффектов над выбранной целью. Значение — пиксели.", "Размер иконок отрицательных эффектов рядом с участниками группы. Значение — пиксели.", "Размер индикатора зарядов Force Energy. Значение — пиксели.", "Размер значка применённого навыка рядом с цифрами урона. Значение — пиксели." };
            string[] en = { "Size of debuff icons above your selected target, in pixels.", "Size of debuff icons beside party members, in pixels.", "Size of the Force Energy charge indicator, in pixels.", "Size of the skill icon shown beside damage numbers, in pixels." };
            string[] kind = { "target", "party", "charge", "damage" };
            // For each of the four size rows, the label found by text and its stepper get the same
            // help. Row 3 is damageSize, since sizes has only three entries.
            for (int i = 0; i < 4; i++) { foreach (Control control in this.Controls) { if (control is Label && control.Text == rowLabels[i]) { bind(control, titlesRu[i], titlesEn[i], ru[i], en[i], kind[i]); } } bind(i < 3 ? (Control)sizes[i] : damageSize, titlesRu[i], titlesEn[i], ru[i], en[i], kind[i]); }
            bind(detached, "ОТДЕЛЬНЫЕ ЗАРЯДЫ", "DETACHED CHARGES", "Показывает заряды отдельной иконкой, которую можно перетащить в игре.", "Shows charges in a separate icon that you can drag in game.", "charge");
            bind(timers, "ТАЙМЕРЫ ДЕБАФФОВ", "DEBUFF TIMERS", "Показывает оставшиеся секунды на дебаффах выбранной цели.", "Shows remaining seconds on debuffs of your selected target.", "target");
            bind(damageIcons, "ЗНАЧОК НАВЫКА", "SKILL ICON", "Показывает у цифр урона значок навыка по последнему касту. Поздний удар может получить значок нового навыка.", "Shows the recently cast skill beside damage. A delayed hit may show the newer skill.", "damage");
            bind(damageStyle, "ЦИФРЫ УРОНА", "DAMAGE NUMBERS", "Делает цифры урона контрастнее. Выключение возвращает исходный вид клиента.", "Makes damage numbers clearer. Turning it off restores the original client style.", "damage");
            bind(smallDamage, "МЕЛКИЕ УДАРЫ", "SMALL HITS", "Убирает значки при уроне меньше 100 и сами цифры при уроне меньше 50.", "Hides skill icons for hits below 100 and damage numbers below 50.", "damage");
            // The kind string is passed to helpCard.ShowInfo along with the texts.
            bind(numbers, "НОМЕРА МЕЛОДИЙ", "MELODY NUMBERS", "Добавляет номера на иконках песен и танцев. Изменение применяется сразу.", "Adds numbers to song and dance icons. Applies immediately.", "charge");
            bind(hotSprings, "HOT SPRINGS", "HOT SPRINGS", "Показывает эффекты Hot Springs в списке баффов. Для изменения перезапусти игру.", "Shows Hot Springs effects in the buff list. Restart the game to apply.", "charge");
            bind(lootFeed, "ПОЛУЧЕННЫЙ ЛУТ", "RECEIVED LOOT", "Показывает последние полученные предметы с иконками и количеством. Позиция меняется через GS в игре.", "Shows recently received items with icons and amounts. Move it through GS in game.", "loot");
            bind(equipmentAlert, "ЭКИПИРОВКА", "EQUIPMENT", "Показывает отдельное уведомление при получении экипировки.", "Shows a separate alert when you receive equipment.", "equipment");
            bind(shortcut, "ЯРЛЫК", "SHORTCUT", "Создаёт ярлык этого клиента на рабочем столе.", "Creates a desktop shortcut for this client.", "info");
            bind(rollback, "ОТКАТ ПАТЧА", "RESTORE PATCH", "Восстанавливает предыдущий патч из резервной копии.", "Restores the previous patch from its backup.", "info");
            bind(report, "ДИАГНОСТИКА", "DIAGNOSTICS", "Сохраняет диагностический отчёт для разбора ошибки.", "Saves a diagnostic report for troubleshooting.", "info");
        }
        /// <summary>
        /// Counts only direct children of the form. Exactly 4 steppers and exactly 9 checkboxes
        /// must have a non-empty description: detached, timers, damageIcons, damageStyle,
        /// smallDamage, numbers, hotSprings, lootFeed and equipmentAlert. A new described checkbox
        /// also breaks the count, but a new undescribed one does not.
        /// </summary>
        internal void CheckDescriptions() {
            // Runtime guard for the settings contract: every slider and checkbox explains itself.
            if (this.Controls.OfType<GhostStepper>().Count(c => !String.IsNullOrEmpty(c.AccessibleDescription)) != 4 || this.Controls.OfType<CheckBox>().Count(c => !String.IsNullOrEmpty(c.AccessibleDescription)) != 9) { throw new Exception("A visual setting has no explanation"); }
        }
        /// <summary>
        /// Only left presses within 56 px of the top of the sending control start a move. Releasing
        /// capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) hands the drag to Windows
        /// as if the caption were pressed. For the title label, e.Y is in the label's own
        /// coordinates.
        /// </summary>
        private void DragHeader(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && e.Y < 56) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } }
        /// <summary>
        /// Button colours and borders depend on primary. GhostFlatButton also gets IsPrimary so its
        /// own drawing matches.
        /// </summary>
        private static void StyleButton(Button button, bool primary) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = primary ? Color.FromArgb(104, 227, 247) : Color.FromArgb(68, 125, 147); button.Cursor = Cursors.Hand; button.BackColor = primary ? Color.FromArgb(17, 132, 174) : Color.FromArgb(15, 55, 74); button.ForeColor = Color.White; button.Font = new Font("Segoe UI Semibold", 9F); GhostFlatButton flat = button as GhostFlatButton; if (flat != null) { flat.IsPrimary = primary; } }
        /// <summary>
        /// Coordinates are fixed to the 920 by 740 client size: a 65 px gradient header, a footer
        /// from y 665 to the bottom, and two rounded panels that frame the two layout columns.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { base.OnPaintBackground(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (LinearGradientBrush block=new LinearGradientBrush(new Rectangle(0,0,920,65),Color.FromArgb(5,27,42),Color.FromArgb(13,63,82),0F)) e.Graphics.FillRectangle(block,0,0,920,65); using(SolidBrush footer=new SolidBrush(Color.FromArgb(5,17,26))) e.Graphics.FillRectangle(footer,0,665,920,75); Rectangle[] panels={new Rectangle(24,85,426,563),new Rectangle(466,85,430,563)}; foreach(Rectangle bounds in panels){using(GraphicsPath path=GhostShape.Round(bounds,12)){using(SolidBrush panel=new SolidBrush(Color.FromArgb(13,42,58))) e.Graphics.FillPath(panel,path);using(Pen border=new Pen(Color.FromArgb(48,105,129))) e.Graphics.DrawPath(border,path);}}
 // The divider at y 64 closes off the header. The outline is drawn to 919 by 739 so its 1 px edge
 // stays inside the client area.
 if(brand!=null) e.Graphics.DrawImage(brand,new Rectangle(25,8,42,51)); using(Pen divider=new Pen(Color.FromArgb(73,177,200))) e.Graphics.DrawLine(divider,0,64,920,64); using(Pen border=new Pen(Color.FromArgb(74,164,188))) e.Graphics.DrawRectangle(border,0,0,919,739); }
        /// <summary>
        /// The tooltip and the owned logo bitmap are released only on an explicit dispose, before
        /// the base form cleans up its controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { hints.Dispose(); if (brand != null) { brand.Dispose(); } } base.Dispose(disposing); }
    }
}
