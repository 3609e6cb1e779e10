/*
 * Refuses to go on unless the client folder's system/l2.bin has one exact size and SHA-256 hash.
 * SelfTest checks that a small stub file is refused.
 */
using System;
using System.IO;

namespace GhostSentinel {
 static class OldClientGuard {
  internal const string ExpectedBin = "fa0ee4b0bc7e6463a1f8144fb07456e2fa95f75d93599bbecd8ffed72818ad15";
  internal static void Verify(string root) {
   string executable = UpdateCore.Safe(root, "system/l2.bin");
   // A missing file, a wrong size and a wrong hash all give the same error. The size check comes
   // before the hash, so a wrong-sized file is never hashed.
   if(!File.Exists(executable) || new FileInfo(executable).Length != 3463710 || !string.Equals(UpdateCore.Hash(executable), ExpectedBin, StringComparison.OrdinalIgnoreCase)) throw new IOException("Клиент несовместим с патчем OLD: system/l2.bin другой версии. Обнови папку OLD через официальный лаунчер Ixrovel, затем повтори проверку GhostSentinel. Не копируй файлы патча в NEW.");
  }
  internal static void SelfTest() {
   if(ExpectedBin.Length != 64) throw new Exception("OLD client fingerprint differs");
   string temp = Path.Combine(Path.GetTempPath(), "gs-old-build-" + Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(Path.Combine(temp, "system"));
   try {
    // A short text file fails the size check.
    File.WriteAllText(Path.Combine(temp, "system", "l2.bin"), "NEW fixture");
    bool rejected = false;
    try { Verify(temp); } catch(IOException) { rejected = true; }
    if(!rejected) throw new Exception("NEW client was accepted by OLD guard");
   } finally { Directory.Delete(temp, true); }
  }
 }
}
