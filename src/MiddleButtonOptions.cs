/*
 * Switches the MiddleMouse binding in the [Engine.Input] section of system/User.ini between a
 * fixed multi-command string and whatever binding was there before. ReadBinding finds the section
 * body and returns its single active MiddleMouse value, IsGuga compares that value with the fixed
 * command, and Merge rewrites only that section's MiddleMouse line while keeping its line ending.
 * Save decodes the file through L2Ini413 and, when enabling, stores the previous binding in a side
 * file. When disabling it reads that binding back, then re-encodes the text if the file was
 * encrypted and swaps it in from a temporary file. Load reports the current state.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GhostSentinel {
 static class MiddleButtonOptions {
  const string UserRelative = "system/User.ini", BackupRelative = "system/GhostSentinel-middle-original.ini";
  const string GugaCommand = "SHOW STATICMESHES | SHOW TERRAIN | SHOW BSP | SHOW COLLISION";
  internal static string ReadBinding(string text){
   // The header must sit alone on its line, matched case-insensitively with optional spaces or
   // tabs around it. A missing section is an error, not something to create.
   var section = Regex.Match(text, @"(?im)^[ \t]*\[Engine\.Input\][ \t]*\r?$");
   if(!section.Success) throw new IOException("В User.ini отсутствует раздел [Engine.Input].");
   int start = section.Index + section.Length;
   // The body runs up to the next line that starts with a bracketed header, or to the end of the
   // text. Searching the substring makes next.Index relative to start.
   var next = Regex.Match(text.Substring(start), @"(?m)^[ \t]*\[[^\]\r\n]+\]");
   string body = text.Substring(start, next.Success ? next.Index : text.Length - start);
   // Only lines that begin exactly with MiddleMouse= count, so ";MiddleMouse=Zoom" leaves the
   // section unbound and null is returned. Two or more active lines are refused, because there
   // would be no single binding to restore.
   var matches = Regex.Matches(body, @"(?im)^MiddleMouse=([^\r\n]*)");
   if(matches.Count > 1) throw new IOException("Несколько активных команд средней кнопки в User.ini.");
   return matches.Count == 0 ? null : matches[0].Groups[1].Value;
  }
  internal static bool IsGuga(string text){
   string value = ReadBinding(text);
   // The comparison is trimmed and ignores case, so the command typed in lower case with trailing
   // spaces still counts as enabled.
   return value != null && value.Trim().Equals(GugaCommand, StringComparison.OrdinalIgnoreCase);
  }
  internal static string Merge(string text, string command){
   // A line break in the command would add extra ini lines, so such a command is refused. A null
   // command means remove the binding.
   if(command != null && command.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new IOException("Недопустимая команда средней кнопки.");
   // Called first so that the missing-section and duplicate checks fire before any rewrite. After
   // this the section is known to exist.
   string origin = ReadBinding(text);
   var section = Regex.Match(text, @"(?im)^[ \t]*\[Engine\.Input\][ \t]*\r?$");
   int start = section.Index + section.Length;
   var next = Regex.Match(text.Substring(start), @"(?m)^[ \t]*\[[^\]\r\n]+\]");
   int end = next.Success ? start + next.Index : text.Length;
   string sectionText = text.Substring(start, end - start);
   // Each match keeps its own terminator: "MiddleMouse=rmd2\r\n" becomes "MiddleMouse=" plus the
   // command plus "\r\n". With a null command the whole line, newline included, is dropped.
   if(origin != null) sectionText = Regex.Replace(sectionText, @"(?im)^MiddleMouse=[^\r\n]*(?:\r?\n)?", m => command == null ? "" : "MiddleMouse=" + command + (m.Value.EndsWith("\r\n") ? "\r\n" : m.Value.EndsWith("\n") ? "\n" : ""));
   else if(command != null){
    // An inserted line ends in CRLF if the file contains any CRLF, otherwise LF. The header match
    // stops before "\n", so the body usually starts with it; the new line then goes after that
    // break, directly below the header.
    string line = text.Contains("\r\n") ? "\r\n" : "\n";
    sectionText = sectionText.StartsWith("\n") ? "\nMiddleMouse=" + command + line + sectionText.Substring(1) : "MiddleMouse=" + command + line + sectionText;
   }
   // Text before and after the section body is copied unchanged.
   return text.Substring(0, start) + sectionText + text.Substring(end);
  }
  internal static bool Load(string root){
   string path = UpdateCore.Safe(root, UserRelative);
   if(!File.Exists(path)) throw new IOException("Не найден system/User.ini.");
   // The raw bytes always pass through L2Ini413.Decode before they become text, as they do in
   // Save.
   return IsGuga(L2Ini413.ByteText.GetString(L2Ini413.Decode(File.ReadAllBytes(path))));
  }
  internal static void Save(string root, bool enabled){
   string executable = UpdateCore.Safe(root, "system/l2.exe");
   // The game must be closed. This is checked again after the new file is staged.
   if(GuardLauncher.GameRunning(executable)) throw new IOException("Закрой эту игру перед сменой средней кнопки мыши.");
   string path = UpdateCore.Safe(root, UserRelative), backup = UpdateCore.Safe(root, BackupRelative);
   if(!File.Exists(path)) throw new IOException("Не найден system/User.ini.");
   byte[] original = File.ReadAllBytes(path);
   // Refuses files over 4 MiB (4194304 bytes).
   if(original.Length > 4194304) throw new IOException("User.ini слишком большой.");
   bool encrypted = L2Ini413.IsEncrypted(original);
   string text = L2Ini413.ByteText.GetString(L2Ini413.Decode(original));
   // Nothing is written when the file is already in the requested state, so the side file keeps
   // the binding captured at the first enable.
   if(IsGuga(text) == enabled) return;
   string replacement, origin;
   if(enabled){
    origin = ReadBinding(text);
    replacement = GugaCommand;
    string temporary = backup + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
     // The side file holds "N" when there was no binding, or "V:" plus the Base64 of the binding
     // text. It is written to a unique temp name first, then moved in, or swapped in with
     // File.Replace if a side file already exists.
     File.WriteAllText(temporary, origin == null ? "N" : "V:" + Convert.ToBase64String(L2Ini413.ByteText.GetBytes(origin)), Encoding.ASCII);
     if(File.Exists(backup)) File.Replace(temporary, backup, null); else File.Move(temporary, backup);
    } finally { if(File.Exists(temporary)) File.Delete(temporary); }
   } else {
    // Without the side file the earlier binding is unknown, so disabling stops. Side files over
    // 4096 bytes are refused as well.
    if(!File.Exists(backup) || new FileInfo(backup).Length > 4096) throw new IOException("Не найдена прежняя команда средней кнопки. Восстанови User.ini из резервной копии.");
    // Text without the "V:" prefix is decoded as bare Base64. Invalid Base64 is reported as a
    // damaged side file.
    try { string stored = File.ReadAllText(backup, Encoding.ASCII).Trim(); replacement = stored == "N" ? null : L2Ini413.ByteText.GetString(Convert.FromBase64String(stored.StartsWith("V:") ? stored.Substring(2) : stored)); }
    catch(FormatException) { throw new IOException("Резервная копия команды средней кнопки повреждена."); }
   }
   string merged = Merge(text, replacement);
   byte[] payload = L2Ini413.ByteText.GetBytes(merged);
   // Encrypted input is encoded again so the file keeps its original form.
   if(encrypted) payload = L2Ini413.Encode(payload);
   string pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
   // One-time copy of User.ini as it was before the first change made here. Later saves leave it
   // alone.
   string firstBackup = UpdateCore.Safe(root, "system/User.ini.before-ghost-middle");
   try {
    File.WriteAllBytes(pending, payload);
    // A second running check after staging, before User.ini itself is touched. The finally block
    // removes the staged file if anything throws.
    if(GuardLauncher.GameRunning(executable)) throw new IOException("Игра запущена во время изменения средней кнопки.");
    if(!File.Exists(firstBackup)) File.WriteAllBytes(firstBackup, original);
    File.Replace(pending, path, null);
   } finally { if(File.Exists(pending)) File.Delete(pending); }
  }
  internal static void SelfTest(){
   // The fixture has a second MiddleMouse line under [Other] to show that only [Engine.Input] is
   // edited, and wheel lines to show that neighbouring lines survive.
   string guga = "[Engine.Input]\r\nMiddleMouse=rmd2\r\nMouseWheelUp=ZoomOutPress Speed=17.0\r\nMouseWheelDown=ZoomInPress Speed=19.0\r\n[Other]\r\nMiddleMouse=Other\r\n";
   if(IsGuga(guga)) throw new Exception("Middle button default detection failed");
   string changed = Merge(guga, GugaCommand);
   if(!IsGuga(changed) || !changed.Contains("[Other]\r\nMiddleMouse=Other")) throw new Exception("Middle button replacement failed");
   if(!changed.Contains("MouseWheelUp=ZoomOutPress Speed=17.0\r\nMouseWheelDown=ZoomInPress Speed=19.0")) throw new Exception("Mouse wheel zoom changed");
   // Merging "rmd2" back must reproduce the fixture exactly, line endings included.
   if(Merge(changed, "rmd2") != guga) throw new Exception("Middle button command did not restore exactly");
   const string unbound = "[Engine.Input]\r\n;MiddleMouse=Zoom\r\nMouseWheelUp=ZoomOutPress Speed=17.0\r\n[Other]\r\n";
   // Unbound case: enabling inserts a line, and merging null removes it again, giving back the
   // original text.
   if(ReadBinding(unbound) != null || IsGuga(unbound) || Merge(Merge(unbound, GugaCommand), null) != unbound) throw new Exception("Unbound middle button did not restore exactly");
   string user = "C:/Games/Ixrovel/Guga-Review/system/User.ini";
   // Checks an installed User.ini at a fixed path, only when that file exists.
   if(File.Exists(user)){
    string text = L2Ini413.ByteText.GetString(L2Ini413.Decode(File.ReadAllBytes(user)));
    if(!IsGuga(text) || !text.Contains("MouseWheelUp=ZoomOutPress Speed=40.0") || !text.Contains("MouseWheelDown=ZoomInPress Speed=40.0")) throw new Exception("Guga mouse binding changed");
   }
   // Runs the full Save and Load cycle on encoded fixtures in a throwaway folder that is deleted
   // afterwards.
   string temp = Path.Combine(Path.GetTempPath(), "gs-middle-" + Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(Path.Combine(temp, "system"));
   try {
    string first = Path.Combine(temp, "system", "User.ini");
    File.WriteAllBytes(first, L2Ini413.Encode(L2Ini413.ByteText.GetBytes(guga)));
    Save(temp, true);
    if(!Load(temp) || !L2Ini413.IsEncrypted(File.ReadAllBytes(first))) throw new Exception("Encrypted middle button enable failed");
    Save(temp, false);
    if(Load(temp) || L2Ini413.ByteText.GetString(L2Ini413.Decode(File.ReadAllBytes(first))) != guga) throw new Exception("Encrypted middle button restore failed");
    File.WriteAllBytes(first, L2Ini413.Encode(L2Ini413.ByteText.GetBytes(unbound)));
    Save(temp, true);
    if(!Load(temp)) throw new Exception("Unbound middle button enable failed");
    Save(temp, false);
    if(L2Ini413.ByteText.GetString(L2Ini413.Decode(File.ReadAllBytes(first))) != unbound) throw new Exception("Unbound middle button restore failed");
   } finally { Directory.Delete(temp, true); }
  }
 }
}
