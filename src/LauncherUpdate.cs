using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace GhostSentinel {
 /// <summary>
 /// Self-update: Prepare stages a newer signed launcher beside the running one and starts it with
 /// --apply-launcher; Apply, in that staged process, swaps it in and starts the new launcher;
 /// Complete, at the next normal start, removes the staged copy.
 /// </summary>
 static class LauncherUpdate {
  const string Host = "launcher-host.example";
  const long MaxBytes = 64L << 20;
  internal class Release { public string version, sha256, url; }
  static string Running { get { return Assembly.GetExecutingAssembly().Location; } }
  static string Staged(string target) { return Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target) + ".staged.exe"); }
  /// <summary>
  /// The address and hash are checked before the version, so a bad release throws even when it
  /// is not newer. True only for a version newer than this launcher.
  /// </summary>
  internal static bool Validate(Release release) {
   Uri url;
   if (release == null || !Uri.TryCreate(release.url, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || !url.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) throw new IOException("Обновление лаунчера отклонено: адрес загрузки не на " + Host + " по https.");
   if (!UpdateCore.Digest(release.sha256)) throw new IOException("Обновление лаунчера отклонено: некорректный SHA-256.");
   Version version;
   if (!Version.TryParse(release.version, out version)) throw new IOException("Обновление лаунчера отклонено: некорректная версия.");
   return version > new Version(UpdateCore.AppVersion);
  }
  internal static void VerifyBinary(string path, Release release) {
   if (!UpdateCore.Hash(path).Equals(release.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Загруженный лаунчер не совпадает с подписанным выпуском. Лаунчер не заменён.");
  }
  /// <summary>
  /// Puts a copy of replacement in place of target, keeping the old file as target +
  /// ".launcher-backup". If start throws, the old file goes back and the exception goes on.
  /// </summary>
  internal static void ReplaceAndRestart(string replacement, string target, Action start) {
   string backup = target + ".launcher-backup", copy = target + ".launcher-new";
   File.Copy(replacement, copy, true);
   File.Replace(copy, target, backup);
   try { start(); }
   catch { File.Copy(backup, target, true); throw; }
  }
  /// <summary>
  /// True when a newer launcher was verified and started, so the caller must close.
  /// </summary>
  internal static bool Prepare() {
   string signed = Encoding.UTF8.GetString(UpdateCore.Fetch("launcher-release.signed.json", 65536, null));
   Release release = UpdateCore.Json<Release>(ReleaseTrust.Verify(signed, "launcher-release"));
   if (!Validate(release)) return false;
   string target = Running, staged = Staged(target);
   try {
    File.WriteAllBytes(staged, UpdateCore.Download((HttpWebRequest)WebRequest.Create(release.url), MaxBytes, null));
    VerifyBinary(staged, release);
   } catch { if (File.Exists(staged)) File.Delete(staged); throw; }
   using (Process.Start(new ProcessStartInfo(staged, "--apply-launcher \"" + target + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })) { }
   return true;
  }
  /// <summary>
  /// args: --apply-launcher, the launcher to replace, the id of its process, which must end first.
  /// </summary>
  internal static int Apply(string[] args) {
   string target = args[1];
   try { using (Process old = Process.GetProcessById(int.Parse(args[2]))) old.WaitForExit(); } catch (ArgumentException) { }
   ReplaceAndRestart(Running, target, delegate { using (Process.Start(new ProcessStartInfo(target, "--launcher-updated") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })) { } });
   return 0;
  }
  internal static void Complete() {
   try { string staged = Staged(Running); if (File.Exists(staged)) File.Delete(staged); }
   catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
 }
}
