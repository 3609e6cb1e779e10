using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GhostSentinel {
 /// <summary>
 /// The licence of this computer: activation and checks at the licence server (UpdateCore.Origin),
 /// the headers of licensed downloads, the runtime ticket for Play. Only a hash of the device is
 /// sent, never the device data itself.
 /// </summary>
 static class LicenseClient {
  internal class Saved { public string key, receipt; }
  class Request { public string key, device; }
  class Ticket { public long expires; }
  static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GhostSentinel", "license.json");
  static string hint;
  internal static bool HasSaved { get { return File.Exists(file); } }
  /// <summary>
  /// The last 8 characters of the saved key, or what Preview set.
  /// </summary>
  internal static string Hint {
   get { if (hint != null) return hint; try { string key = Load().key; return key.Substring(Math.Max(0, key.Length - 8)); } catch (Exception) { return ""; } }
   set { hint = value; }
  }
  /// <summary>
  /// Keeps only hex digits, upper-cased. 32 of them are grouped as GS-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX,
  /// so a key pasted with its "GS-" and dashes formats the same; no hex digit gives "".
  /// </summary>
  internal static string FormatKey(string input) {
   string hex = new string((input ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
   return hex.Length == 32 ? "GS-" + hex.Substring(0, 8) + "-" + hex.Substring(8, 8) + "-" + hex.Substring(16, 8) + "-" + hex.Substring(24) : hex;
  }
  /// <summary>
  /// Reads at most 8192 characters and throws as soon as one more arrives.
  /// </summary>
  internal static string ReadBounded(TextReader reader) {
   StringBuilder text = new StringBuilder(); char[] buffer = new char[1024]; int n;
   while ((n = reader.Read(buffer, 0, buffer.Length)) > 0) { if (text.Length + n > 8192) throw new IOException("Ответ сервера слишком большой."); text.Append(buffer, 0, n); }
   return text.ToString();
  }
  static string Device() {
   using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName + "\n" + Environment.ProcessorCount + "\n" + Environment.OSVersion.VersionString))).Replace("-", "").ToLowerInvariant();
  }
  static Saved Load() {
   if (!File.Exists(file)) throw new IOException("Лицензия на этом компьютере не активирована. Активируй ключ.");
   if (new FileInfo(file).Length > 65536) throw new IOException("Сохранённая лицензия повреждена. Активируй ключ снова.");
   Saved saved = UpdateCore.Json<Saved>(File.ReadAllText(file));
   if (saved == null || string.IsNullOrEmpty(saved.key)) throw new IOException("Сохранённая лицензия повреждена. Активируй ключ снова.");
   return saved;
  }
  /// <summary>
  /// A refusal carries the server's own message; no answer at all says the server is unreachable.
  /// </summary>
  static IOException Refusal(WebException e) {
   HttpWebResponse response = e.Response as HttpWebResponse;
   if (response == null) return new IOException("Сервер лицензий недоступен: " + e.Message, e);
   using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
    string message = ReadBounded(reader).Trim();
    return new IOException(message.Length > 0 ? message : "Сервер лицензий отклонил запрос (" + (int)response.StatusCode + ").", e);
   }
  }
  static string Post(string action, string key) {
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UpdateCore.Origin + "license/" + action);
   request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "GhostSentinel/" + UpdateCore.AppVersion;
   byte[] body = Encoding.UTF8.GetBytes(UpdateCore.Serialize(new Request { key = key, device = Device() }));
   try {
    using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return ReadBounded(reader);
   } catch (WebException e) { throw Refusal(e); }
  }
  /// <summary>
  /// The licence is saved only after the server's signed receipt verifies.
  /// </summary>
  internal static void Activate(string key) {
   string receipt = Post("activate", key);
   ReleaseTrust.Verify(receipt, "distribution-receipt");
   Directory.CreateDirectory(Path.GetDirectoryName(file));
   File.WriteAllText(file, UpdateCore.Serialize(new Saved { key = key, receipt = receipt }));
   hint = null;
  }
  internal static void Validate() { ReleaseTrust.Verify(Post("validate", Load().key), "distribution-receipt"); }
  internal static void Headers(HttpWebRequest request) { Saved saved = Load(); request.Headers["X-GhostSentinel-Key"] = saved.key; request.Headers["X-GhostSentinel-Device"] = Device(); }
  /// <summary>
  /// The expiry, in Unix seconds, of a runtime ticket issued for the saved licence.
  /// </summary>
  internal static long RuntimeTicket() {
   Ticket ticket = UpdateCore.Json<Ticket>(Post("ticket", Load().key));
   if (ticket == null || ticket.expires <= 0) throw new IOException("Некорректный билет запуска.");
   return ticket.expires;
  }
  /// <summary>
  /// A licensed file of a visual profile: "manifest" is its signed asset list, other names are
  /// asset paths.
  /// </summary>
  internal static byte[] DownloadVariant(string name, long limit, string profile) { return DownloadVariant(name, limit, profile, null); }
  static byte[] DownloadVariant(string name, long limit, string profile, Action<long, long, double> report) {
   try { return UpdateCore.Fetch("updates/variant/" + profile + "/" + name, limit, report); }
   catch (WebException e) { throw Refusal(e); }
  }
  /// <summary>
  /// A cache file that already has the wanted length and SHA-256 is kept.
  /// </summary>
  internal static void DownloadVariantFile(string asset, string cachePath, long bytes, string sha256, Action<long, long> progress, string profile) {
   if (!File.Exists(cachePath) || new FileInfo(cachePath).Length != bytes || !UpdateCore.Hash(cachePath).Equals(sha256, StringComparison.OrdinalIgnoreCase))
    File.WriteAllBytes(cachePath, DownloadVariant(asset, bytes, profile, delegate(long received, long total, double rate) { progress(received, total); }));
   progress(bytes, bytes);
  }
 }
}
