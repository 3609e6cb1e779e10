/*
 * Two static helpers for the launcher. The first switches the text of visible forms between
 * Russian and English by looking each string up in a dictionary. The second reads, merges and
 * saves the client's [Visuals] settings in an ini file. FeatureLanguage keeps the chosen language
 * in a small per-user file, converts attached forms, hooks later text changes and re-applies the
 * conversion when the language is toggled. FeaturePreferences clamps twelve indexed settings and
 * rewrites only the [Visuals] keys, keeping every other line. It commits through a temporary file
 * after checking once more that the game is not running, and each class carries a self-test that
 * throws on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;

namespace GhostSentinel {
/// <summary>
/// Conversion works on whole strings, so any text that is not registered, such as a folder path or
/// user data, comes back unchanged.
/// </summary>
internal static class FeatureLanguage {
 /// <summary>
 /// en maps both forms of a pair to English and ru maps both to Russian, so converting text that is
 /// already converted returns it as it is.
 /// </summary>
 static readonly Dictionary<string,string> en=new Dictionary<string,string>(), ru=new Dictionary<string,string>();
 /// <summary>
 /// For example, Pair("Играть","Play") sets en["Играть"] and en["Play"] to "Play", and ru["Play"]
 /// and ru["Играть"] to "Играть". A later pair sharing a string overwrites the earlier entry for
 /// that string.
 /// </summary>
 static void Pair(string russian,string englishText) { en[russian]=englishText; en[englishText]=englishText; ru[englishText]=russian; ru[russian]=russian; }
 /// <summary>
 /// Weak references let closed forms be collected; RefreshForms drops dead entries.
 /// </summary>
 static readonly List<WeakReference> forms=new List<WeakReference>();
 /// <summary>
 /// changing is shared by every TextChanged handler and stops a handler's own assignment from
 /// re-entering the conversion.
 /// </summary>
 static bool english; static bool changing;
 static readonly string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GhostSentinel","language.txt");
 /// <summary>
 /// English is chosen only when the file exists, is under 16 bytes and holds "en" after trimming. A
 /// missing file or any read error leaves Russian.
 /// </summary>
 static FeatureLanguage() { try { english=File.Exists(config)&&new FileInfo(config).Length<16&&File.ReadAllText(config).Trim()=="en"; } catch { } Pair("Источники как баффы (перезапуск игры)","Hot Springs as buffs (restart game)"); Pair("Вернуть предыдущий патч","Restore previous patch"); Pair("Сохранить диагностику","Save diagnostic report"); Pair("Предыдущий патч восстановлен.","Previous patch restored."); Pair("01   КЛИЕНТ","01   CLIENT"); Pair("02   ЛИЦЕНЗИЯ","02   LICENSE"); Pair("03   ОБНОВЛЕНИЯ","03   UPDATES"); Pair("КЛИЕНТ ИГРЫ","GAME CLIENT"); Pair("ЛИЦЕНЗИЯ","LICENSE"); Pair("ОБНОВЛЕНИЯ","UPDATES"); Pair("Твой мир начинается здесь","Your world starts here"); Pair("Папка игры","Game folder"); Pair("Выбери один раз. Мы запомним путь.","Choose once. We will remember the path."); Pair("Выбрать папку","Choose folder"); Pair("Нужен ключ активации","Activation key required"); Pair("Один ключ · один компьютер\nБез срока действия","One key · one computer\nNo expiry"); Pair("Активировать ключ","Activate key"); Pair("Отправляем только хеш устройства.\nСмена ПК — через администратора.","Only the device hash is sent.\nContact the administrator to change PCs."); Pair("Начнём с активации","Start with activation"); Pair("Введи полученный ключ в блоке справа.","Enter your key in the panel on the right."); Pair("Патч ещё не проверен","Patch not checked yet"); Pair("Играть","Play"); Pair("Проверить обновления","Check for updates"); Pair("Обновить патч","Update patch"); Pair("Диагностика","Diagnostics"); Pair("Telegram-группа ↗","Telegram group ↗"); Pair("Полученный лут","Received loot list"); Pair("Оповещение об экипировке","Equipment received alert"); Pair("Скопировать журнал","Copy log"); Pair("Проверить файлы","Verify files"); Pair("Скрыть журнал","Hide log"); Pair("Восстановить","Recover"); Pair("Проверяем лаунчер…","Checking launcher…"); Pair("Новая версия установится автоматически.","The new version will install automatically."); Pair("Дождись завершения текущей операции.","Wait for the current operation to finish."); Pair("Лицензия активна","License active"); Pair("Проверить лицензию","Check license"); Pair("Можно играть","Ready to play"); Pair("Лицензия подтверждена. Проверка обновлений — по желанию.","License verified. Checking for updates is optional."); Pair("Проверяем лицензию…","Checking license…"); Pair("Вставь серийный ключ, полученный от администратора.","Paste the key provided by the administrator."); Pair("Активируем этот компьютер…","Activating this computer…"); Pair("Нужно внимание","Attention required"); Pair("Выбери папку игры","Choose the game folder"); Pair("Укажи папку клиента кнопкой «Выбрать папку».","Select the client using Choose folder."); Pair("Обновление прервано","Update interrupted"); Pair("Открой «Диагностика» и нажми «Восстановить».","Open Diagnostics and click Recover."); Pair("Повторить проверку","Retry check"); Pair("Лицензия не проверена","License not verified"); Pair("Активируй ключ или повтори проверку лицензии.","Activate a key or retry license verification."); Pair("Подготовка…","Preparing…"); Pair("Приятной игры","Enjoy the game"); Pair("Клиент запущен. Лаунчер можно оставить свёрнутым.","Game started. You can leave the launcher minimized."); Pair("Файлы восстановлены","Files restored"); Pair("Теперь проверь обновления.","Now check for updates."); Pair("Всё готово к игре","Ready to play"); Pair("Доступно обновление","Update available"); Pair("Патч актуален. Нажми «Играть».","Patch is current. Click Play."); Pair("Настройки отображения","Visual settings"); Pair("Значки дебаффов цели","Target debuff icons"); Pair("Значки дебаффов группы","Party debuff icons"); Pair("Значок зарядов","Force-charge icon"); Pair("Размер значка урона","Damage-skill icon size"); Pair("Отдельный перемещаемый значок зарядов","Detached, draggable force-charge icon"); Pair("Читаемые таймеры дебаффов цели","Readable target-debuff timers"); Pair("Значки навыков по времени последнего каста","Skill icons by recent-cast timing"); Pair("Стрелки GhostSentinel (выкл. = вид Bohpts)","GhostSentinel target arrows (off = Bohpts style)"); Pair("Чёткие цифры урона (выкл. = исходный вид)","Clear damage numbers (off = original style)"); Pair("Мелкие удары: значки <100, цифры <50","Small hits: hide icons below 100, numbers below 50"); Pair("Цифры на мелодиях (применяется сразу)","Numbered melody icons (apply immediately)"); Pair("Поздний удар может получить значок нового каста.\nПеред сохранением закрой игру.\nВ игре кнопка GS меняет настройки сразу.","Timing can associate a delayed hit with a newer cast.\nClose the game before saving launcher settings.\nIn game, GS applies sizes and damage options live."); Pair("Сохранить","Save"); Pair("Закрыть","Close"); Pair("Сбросить","Reset"); Pair("Создать ярлык клиента на рабочем столе","Create desktop shortcut for this client"); Pair("Цифры: несовместимая версия пакета текстур","Numbered icons: incompatible client texture package"); Pair("GhostSentinel · Настройки отображения","GhostSentinel · Visual settings"); Pair("ТЕСТОВАЯ СБОРКА · Отдельный клиент и локальные обновления","FEATURE TEST · Separate client and local updates"); Pair("Настройки","Settings"); Pair("Цифры на мелодиях","Numbered icons"); Pair("Ярлык","Shortcut"); Pair("Ярлык GhostSentinel создан на рабочем столе.","Created GhostSentinel on your desktop."); Pair("Закрой игру перед изменением настроек в лаунчере. В игре размеры можно менять кнопкой GS.","Close the game before changing launcher settings, or use the in-game GS button for sizes."); Pair("Выбери отдельный клиент GhostSentinel. Этот лаунчер не изменяет Old.","Choose the separate GhostSentinel client. This launcher does not modify Old."); Pair("Эта версия пакета текстур не поддерживает данную настройку.","This texture package version is not supported by the visual option."); Pair("Отсутствуют данные цифровых значков или превышен их размер.","Numbered-icon data is missing or too large."); Pair("Некорректные данные цифровых значков.","Invalid numbered-icon metadata."); Pair("Пакет Icon.utx относится к другой версии клиента. Файл сохранён без изменений.","Icon.utx belongs to a different client update. It has been preserved."); Pair("Пакет Icon.utx изменился; файлы не заменены.","Icon.utx changed; no files modified."); Pair("Резервная копия значков отличается от ожидаемой. Она сохранена без изменений.","Existing icon backup differs; it has been preserved."); Pair("BOHPTS  ·  ЗАЩИЩЁННЫЙ КЛИЕНТ","BOHPTS  ·  PROTECTED CLIENT"); Pair("ПАТЧ И СТАТУС","PATCH STATUS"); Pair("ПАПКА ИГРЫ","GAME FOLDER"); Pair("Проверить пакет","Verify package"); Pair("Установить / проверить","Install / verify"); Pair("Создать ярлык","Create shortcut"); Pair("Как начать","How to start"); Pair("Размеры и индикаторы","Sizes and indicators"); Pair("Поведение в бою","Combat display"); Pair("Эффекты и уведомления","Effects and notifications"); Pair("Обслуживание","Maintenance"); Pair("Что меняется","What changes"); Pair("Патч ещё не проверен","Patch not checked yet"); Pair("Лаунчер","Launcher"); }
 internal static string Convert(string text) { string v; return (english?en:ru).TryGetValue(text,out v)?v:text; }
 internal static bool IsEnglish { get{return english;} }
 internal static void PreviewEnglish() { english=true; }
 /// <summary>
 /// Only Form, Label, ButtonBase and GhostButton text is converted, so input boxes keep their
 /// contents. The recursion reaches controls inside nested containers.
 /// </summary>
 static void Apply(Control c) { if(c is Form||c is Label||c is ButtonBase||c is GhostButton) c.Text=Convert(c.Text); foreach(Control x in c.Controls) Apply(x); }
 /// <summary>
 /// Each call adds one more handler per control, and only controls present at that moment are
 /// hooked. Text that code assigns later is converted too, e.g. a status set to "Можно играть"
 /// shows "Ready to play" in English mode.
 /// </summary>
 static void Listen(Control c) { if(c is Form||c is Label||c is ButtonBase||c is GhostButton) c.TextChanged+=delegate{ if(changing) return; changing=true; try{ c.Text=Convert(c.Text); } finally{ changing=false; } }; foreach(Control x in c.Controls) Listen(x); }
 /// <summary>
 /// Handlers are hooked before the first pass, so text that changes after attaching is converted as
 /// well.
 /// </summary>
 internal static void Attach(Form form) { Listen(form); Apply(form); forms.Add(new WeakReference(form)); }
 static void RefreshForms() {
  // The loop walks backwards so RemoveAt does not shift entries not yet visited. A MainForm also
  // gets RefreshLanguage after its controls are converted.
  for(int i=forms.Count-1;i>=0;i--) { Form f=forms[i].Target as Form; if(f==null||f.IsDisposed) forms.RemoveAt(i); else { Apply(f); MainForm m=f as MainForm; if(m!=null) m.RefreshLanguage(); } }
 }
 /// <summary>
 /// A visible control fails when its text is registered and maps to a different string, which means
 /// it is still in the other language. With wantEnglish, "Играть" maps to "Play" and throws;
 /// unregistered text passes.
 /// </summary>
 static void AssertVisibleLanguage(Control control,bool wantEnglish) { if(control.Visible&&(control is Label||control is ButtonBase||control is GhostButton)) { string other; Dictionary<string,string> dict=wantEnglish?en:ru; if(dict.TryGetValue(control.Text,out other)&&other!=control.Text) throw new Exception("Mixed launcher language: "+control.Text); } foreach(Control child in control.Controls) AssertVisibleLanguage(child,wantEnglish); }
 internal static void AddSelector(Form form) {
  // The button sits at fixed coordinates on the form and its label shows the current language.
  GhostButton choice=new GhostButton { Text=english?"EN":"RU", AccessibleName="Language: switch Russian and English", BackColor=Color.FromArgb(14,53,72) }; choice.SetBounds(828,27,54,34);
  // The choice is written to a temporary file and then swapped in, with Replace when the config
  // exists and Move otherwise. english flips only after the write succeeds. On failure the flag
  // and label are restored and the message is shown.
  choice.Click+=delegate { bool old=english; try { string next=english?"ru":"en"; Directory.CreateDirectory(Path.GetDirectoryName(config)); string tmp=config+".tmp"; File.WriteAllText(tmp,next); if(File.Exists(config)) File.Replace(tmp,config,null); else File.Move(tmp,config); english=next=="en"; choice.Text=english?"EN":"RU"; RefreshForms(); } catch(Exception e) { english=old; choice.Text=english?"EN":"RU"; MessageBox.Show(form,e.Message,"Language"); } };
  form.Controls.Add(choice);
 }
 /// <summary>
 /// The test checks that six Russian strings have English forms, that a path is left unchanged and
 /// that reverse lookup works. The previous language is restored in finally.
 /// </summary>
 internal static void SelfTest() { bool old=english; try{ english=true; string[] all={"Играть","Выбрать папку","Проверить лицензию","Проверить пакет","Диагностика","Создать ярлык"}; foreach(string text in all) if(Convert(text)==text) throw new Exception("Untranslated launcher text: "+text); if(Convert(@"C:\Games\Old")!=@"C:\Games\Old") throw new Exception("Path changed during translation"); english=false; if(Convert("Play")!="Играть"||Convert("Skill icons by recent-cast timing")!="Значки навыков по времени последнего каста") throw new Exception("UI language reverse failed"); } finally{ english=old; } }
 /// <summary>
 /// The test opens a preview MainForm and switches Russian to English and back. Each step is
 /// checked by the form's own AssertLanguage and by the visible-control scan, and the finally block
 /// restores the language and refreshes the other forms.
 /// </summary>
 internal static void SelfTestOpenLauncher() { bool old=english; try{ english=false; using(MainForm form=new MainForm(null,null,true)){ form.Preview(); AssertVisibleLanguage(form,false); english=true; RefreshForms(); form.AssertLanguage(true); AssertVisibleLanguage(form,true); english=false; RefreshForms(); form.AssertLanguage(false); AssertVisibleLanguage(form,false); } } finally{ english=old; RefreshForms(); } }
}
internal static class FeaturePreferences {
 /// <summary>
 /// Keys, Defaults, Min and Max are parallel by index and each has twelve entries. On/off settings
 /// use the range 0 to 1.
 /// </summary>
 internal static readonly string[] Keys={"TargetSize","PartySize","ChargeSize","ChargeDetached","ShowTimers","DamageIcons","DamageSize","NewDamageStyle","HideSmallDamage","HSEffectsAsBuffs","LootFeed","EquipmentAlert" };
 internal static readonly int[] Defaults={48,24,36,0,1,1,32,1,0,0,1,1 };
 internal static readonly int[] Min={16,16,24,0,0,0,16,0,0,0,0,0 };
 internal static readonly int[] Max={96,64,96,1,1,1,64,1,1,1,1,1 };

 internal class Marker { public string kind { get; set; } }

 /// <summary>
 /// A folder lacking any of the three marker files is refused. Otherwise the settings ini path
 /// under system is returned.
 /// </summary>
 internal static string RequireTestClient(string root) {
  foreach(string marker in new[]{"system/l2.exe","system/Interface.u","system/GhostFeatureLab.u"})
   if(!File.Exists(UpdateCore.Safe(root,marker))) throw new IOException("Install the GhostSentinel visual patch in this client first.");
  return UpdateCore.Safe(root,"system/GhostSentinel-features.ini");
 }
 /// <summary>
 /// The check throws as soon as any process with one of these names is found.
 /// </summary>
 internal static void EnsureClosed() { foreach(string name in new[]{"l2","l2.bin","BOHPTS_Launcher","bohpts"}) { Process[] processes=Process.GetProcessesByName(name); if(processes.Length!=0) { processes[0].Dispose(); throw new IOException("Close the game before changing launcher settings, or use the in-game GS button for sizes."); } } }
 /// <summary>
 /// Bound clamps a value into [Min, Max], e.g. TargetSize 999 becomes 96 and PartySize -1 becomes
 /// 16.
 /// </summary>
 static int Bound(int value,int i) { return Math.Max(Min[i],Math.Min(Max[i],value)); }
 /// <summary>
 /// Read starts from the defaults, reads only lines inside [Visuals] and matches key names without
 /// case. A later duplicate wins: TargetSize=28 followed by targetsize=32 gives 32. A value that
 /// fails to parse keeps the previous value.
 /// </summary>
 internal static int[] Read(string text) {
  int[] values=(int[])Defaults.Clone(); bool visuals=false;
  foreach(string raw in Regex.Split(text,"\r?\n")) {
   // The byte order mark is stripped from each line, so a BOM before a header does not hide it.
   string line=raw.Trim().TrimStart('\uFEFF');
   // Every header switches the state, so the same keys under [Other] are ignored.
   if(line.StartsWith("[")) { visuals=line.Equals("[Visuals]",StringComparison.OrdinalIgnoreCase); continue; }
   // pos<1 skips lines without '=' and lines with an empty key.
   int pos=line.IndexOf('='); if(!visuals||pos<1) continue;
   for(int i=0;i<Keys.Length;i++) if(line.Substring(0,pos).Trim().Equals(Keys[i],StringComparison.OrdinalIgnoreCase)) { int value; if(int.TryParse(line.Substring(pos+1).Trim(),out value)) values[i]=Bound(value,i); }
  }
  return values;
 }
 /// <summary>
 /// Merge replaces known [Visuals] keys with the clamped values and copies every other line
 /// unchanged.
 /// </summary>
 internal static string Merge(string text,int[] values) {
  if(values.Length!=Keys.Length) throw new ArgumentException("Invalid setting count");
  // written is shared across all [Visuals] sections, so each key appears only once in the output.
  List<string> output=new List<string>(); HashSet<string> written=new HashSet<string>(StringComparer.OrdinalIgnoreCase); bool section=false,sawVisuals=false;
  // writeVisuals appends, clamped, only the keys not yet written.
  Action writeVisuals=delegate { for(int j=0;j<Keys.Length;j++) if(written.Add(Keys[j])) output.Add(Keys[j]+"="+Bound(values[j],j)); };
  // The final line break is dropped before the split, so it does not come back as a blank line.
  foreach(string raw in Regex.Split(Regex.Replace(text.TrimStart('\uFEFF'),"\r?\n\\z",""),"\r?\n")) {
   string line=raw.Trim();
   // When a [Visuals] section ends, its missing keys are emitted before the next header, which is
   // then copied as raw text below.
   if(line.StartsWith("[")) { if(section) writeVisuals(); section=line.Equals("[Visuals]",StringComparison.OrdinalIgnoreCase); sawVisuals|=section; }
   // The index is -1 outside [Visuals] or when the line has no key.
   int pos=line.IndexOf('='), index=section&&pos>0?Array.FindIndex(Keys,delegate(string key) { return key.Equals(line.Substring(0,pos).Trim(),StringComparison.OrdinalIgnoreCase); }):-1;
   // The first occurrence of a key is rewritten as canonical Key=value and later duplicates are
   // dropped. Comments, unknown keys and other lines keep their original spacing.
   if(index>=0) { if(written.Add(Keys[index])) output.Add(Keys[index]+"="+Bound(values[index],index)); } else output.Add(raw);
  }
  // A file that ends inside [Visuals] gets its missing keys, and a file with no [Visuals] gets a
  // new section with all keys. Empty input splits to one empty line, so the result starts with a
  // blank line.
  if(section) writeVisuals(); if(!sawVisuals) { output.Add("[Visuals]"); writeVisuals(); }
  // Lines are joined with CRLF and end with a trailing CRLF, whatever the input line endings were.
  return string.Join("\r\n",output)+"\r\n";
 }
 /// <summary>
 /// The game check runs twice: before reading, and again as beforeCommit just before the file swap.
 /// </summary>
 internal static void Save(string root,int[] values) { string path=RequireTestClient(root); EnsureClosed(); WritePreferences(root,path,values,EnsureClosed); }
 static void WritePreferences(string root,string path,int[] values,Action beforeCommit) {
  string text=""; System.Text.Encoding encoding=new System.Text.UTF8Encoding(false);
  // The encoding is detected from the byte order mark and reused on write, e.g. a UTF-16 LE file
  // keeps its FF FE prefix, and a file without one stays without one. A file that is not valid
  // UTF-8 (a legacy codepage) is kept byte for byte. A new file is written as UTF-8 without a BOM.
  if(File.Exists(path)) try { using(StreamReader reader=new StreamReader(path,new System.Text.UTF8Encoding(false,true),true)) { text=reader.ReadToEnd(); encoding=reader.CurrentEncoding; } } catch(System.Text.DecoderFallbackException) { encoding=L2Ini413.ByteText; text=File.ReadAllText(path,encoding); }
  // The GUID keeps the temporary name from colliding with any leftover file. File.Replace moves
  // the previous file to the .previous backup.
  string merged=Merge(text,values); string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; string backup=UpdateCore.Safe(root,"system/GhostSentinel-features.ini.previous");
  // If the write or beforeCommit throws, the original is untouched and finally deletes the
  // temporary file. After a successful Replace or Move it no longer exists.
  try { File.WriteAllText(tmp,merged,encoding); beforeCommit(); if(File.Exists(path)) File.Replace(tmp,path,backup); else File.Move(tmp,path); } finally { if(File.Exists(tmp)) File.Delete(tmp); }
 }
 internal static void SelfTest() {
  // The fixture holds a comment, a section before [Visuals], an unknown key, a duplicate key in
  // another case and the same key in a later section.
  string original="; keep comment\r\n[Positions]\r\nPanelX=712\r\n[Visuals]\r\nTargetSize=28\r\nFutureOption=9\r\ntargetsize=32\r\n[Other]\r\nTargetSize=17\r\n";
  int[] values={72,40,64,1,0,1,48,0,1,1,0,1}; string merged=Merge(original,values);
  if(!Read(merged).SequenceEqual(values)||!merged.Contains("PanelX=712")||!merged.Contains("FutureOption=9")||!merged.Contains("[Other]\r\nTargetSize=17")) throw new Exception("Preference roundtrip or preservation failed");
  // Every value is out of range or off-flag, and the expected array lists the clamped results.
  int[] bounded={999,-1,0,99,-9,2,999,9,-5,9,-3,8}; if(!Read(Merge("",bounded)).SequenceEqual(new[]{96,16,24,1,0,1,64,1,0,1,0,1})) throw new Exception("Preference bounds failed");
  // A value that fails to parse leaves every setting at its default.
  if(!Read("[Visuals]\nTargetSize=invalid").SequenceEqual(Defaults)) throw new Exception("Invalid preferences failed");
  // The temp folder lacks the markers, so it must be refused.
  bool rejected=false; try { RequireTestClient(Path.GetTempPath()); } catch(IOException) { rejected=true; } if(!rejected) throw new Exception("Test isolation failed");
  string root=Path.GetTempPath(),temp=Path.Combine(root,"GhostSentinel-preferences-test-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(Path.Combine(temp,"system")); foreach(string marker in new[]{"l2.exe","Interface.u","GhostFeatureLab.u"}) File.WriteAllText(Path.Combine(temp,"system",marker),"fixture");
  // Encoding.Unicode writes UTF-16 LE with a BOM, and the Cyrillic comment checks that non-ASCII
  // text survives.
  string path=RequireTestClient(temp); File.WriteAllText(path,original+"; Unicode: Привет\r\n",System.Text.Encoding.Unicode); byte[] before=File.ReadAllBytes(path);
  // The guard's IOException is caught. If no guard runs, the plain Exception propagates and fails
  // the test.
  try { WritePreferences(temp,path,values,delegate { throw new IOException("simulated game start before commit"); }); throw new Exception("Missing commit guard"); } catch(IOException) {}
  if(!File.ReadAllBytes(path).SequenceEqual(before)||Directory.GetFiles(Path.Combine(temp,"system"),"*.tmp").Length!=0) throw new Exception("Failed save changed preferences or leaked temporary file");
  WritePreferences(temp,path,values,delegate {});
  // A first byte of 0xFF shows that the UTF-16 LE byte order mark was kept, and the backup must
  // equal the bytes from before the save.
  if(!File.ReadAllBytes(path+".previous").SequenceEqual(before)||!File.ReadAllText(path).Contains("Привет")||!Read(File.ReadAllText(path)).SequenceEqual(values)||File.ReadAllBytes(path)[0]!=0xFF) throw new Exception("Atomic save, encoding or backup failed");
  // The pass report records the fixture folder path, and the folder is left in place.
  File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"feature-settings-tests.txt"),"PASS: preference roundtrip, unknown keys/sections, duplicate keys, bounds, invalid input, unmarked-client rejection, interrupted save, atomic replacement, UTF-16 preservation, original backup.\r\nFixtures: "+temp);
 }
}
}
