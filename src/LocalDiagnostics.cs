using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GhostSentinel {
 /// <summary>
 /// A diagnostic report written into the client folder and never sent anywhere: the launcher and
 /// client state, native file baselines and the crash lines of the client's logs, without chat.
 /// </summary>
 static class LocalDiagnostics {
  const string Report = "GhostSentinel-diagnostics.txt";
  /// <summary>
  /// SHA-256 of the OLD client's native files. No hash is known for system/NWindow.dll.
  /// </summary>
  static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
   { "system/Engine.dll", "611875AEC7D1D144F834D57E48618CF1FE8BFB30D7A33F6EEF21CDF1B948E955" },
   { "system/l2.bin", OldClientGuard.ExpectedBin }
  };
  /// <summary>
  /// Timestamped "Critical:" lines and "History:" call-stack lines; chat and play lines stay out.
  /// </summary>
  internal static bool IsDiagnosticLine(string line) { return Regex.IsMatch(line, @"^\s*(\(\d{2}:\d{2}:\d{2}\)\s*Critical:|History:)"); }
  /// <summary>
  /// Drops a "param=..." payload up to the " &lt;- " that follows it, or to the end of the line.
  /// </summary>
  internal static string Clean(string line) { return Regex.Replace(line, @"param=.*?(?= <- |$)", ""); }
  internal static string NativeBaseline(string relative, string sha256) {
   string known;
   if (sha256 == "MISSING") return relative + ": MISSING";
   if (Known.TryGetValue(relative, out known) && known.Equals(sha256, StringComparison.OrdinalIgnoreCase)) return relative + ": " + sha256 + " matches OLD baseline";
   return relative + ": " + sha256 + " differs from OLD baseline";
  }
  internal static string Save(string root) {
   List<string> lines = new List<string> { "GhostSentinel " + UpdateCore.AppVersion + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Папка клиента: " + Path.GetFullPath(root) };
   lines.Add("system/l2.exe: " + (File.Exists(UpdateCore.Safe(root, "system/l2.exe")) ? "есть" : "нет (это не папка клиента)"));
   foreach (string marker in new[] { UpdateCore.Pending, "GhostSentinel-pending.json" }) lines.Add(marker + ": " + (File.Exists(UpdateCore.Safe(root, marker)) ? "есть — обновление не завершено" : "нет"));
   foreach (string relative in new[] { "system/Engine.dll", "system/NWindow.dll", "system/l2.bin" }) { string path = UpdateCore.Safe(root, relative); lines.Add(NativeBaseline(relative, File.Exists(path) ? UpdateCore.Hash(path) : "MISSING")); }
   string system = UpdateCore.Safe(root, "system");
   string[] logs = Directory.Exists(system) ? Directory.GetFiles(system, "*.log") : new string[0];
   if (logs.Length == 0) lines.Add("Журналы клиента (system/*.log) не найдены.");
   foreach (string log in logs) { lines.Add("== system/" + Path.GetFileName(log) + " =="); lines.AddRange(File.ReadLines(log).Where(IsDiagnosticLine).Select(Clean)); }
   string report = UpdateCore.Safe(root, Report);
   File.WriteAllLines(report, lines, new UTF8Encoding(false));
   return "Диагностический отчёт сохранён локально (никуда не отправлен): " + report;
  }
 }
}
