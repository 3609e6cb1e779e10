/*
 * Patches system/NWindow.u only when its SHA-256 matches one of two known builds: it changes one
 * byte at each of two fixed offsets, then confirms the result has the matching known patched hash.
 * Ensure returns true only when it replaced the file. It returns false when the file is missing,
 * already patched or not recognised.
 */
using System;
using System.IO;

namespace GhostSentinel {
 static class NWindowCompatibility {
  const string OldSource = "f4c77c86e1104c75c3bbaa4dbc1fb7b149f9a70a3bf0b6266d28588cf92b14d5";
  const string CurrentSource = "705d914419ab93e9ec2bf1731aaf050824a875d699eeedcefbc2d65e3f03722e";
  const string OldFixed = "ec80039b17215ccdf36cb2cb9c3a77c6a28e4579bb4f94b01fde511dd563b6bf";
  const string CurrentFixed = "8e2d8936f8ecb27382fcb386f66d7ed4b022f11cdc0ad31b8004291e56ba668d";
  static readonly int[] FlagOffsets = { 0x89bc5, 0x89be1 };
  internal static bool Ensure(string root){
   string path = UpdateCore.Safe(root, "system/NWindow.u");
   if(!File.Exists(path)) return false;
   string hash = UpdateCore.Hash(path);
   // A file that is already patched needs no work. A file with any unknown hash is also left
   // untouched, through the null check below.
   if(string.Equals(hash, OldFixed, StringComparison.OrdinalIgnoreCase) || string.Equals(hash, CurrentFixed, StringComparison.OrdinalIgnoreCase)) return false;
   string expected = null;
   if(string.Equals(hash, OldSource, StringComparison.OrdinalIgnoreCase)) expected = OldFixed;
   if(string.Equals(hash, CurrentSource, StringComparison.OrdinalIgnoreCase)) expected = CurrentFixed;
   if(expected == null) return false;
   byte[] data = File.ReadAllBytes(path);
   // Both known builds have this exact length, so the fixed offsets are in range.
   if(data.Length != 872795) throw new IOException("Некорректный модуль NWindow.u.");
   foreach(int offset in FlagOffsets){
    // Each offset must hold these four bytes before its first byte is changed. Any mismatch stops
    // the patch before anything is written.
    if(data[offset] != 0x24 || data[offset + 1] != 0x02 || data[offset + 2] != 0 || data[offset + 3] != 0) throw new IOException("Функция FlashWindow в NWindow.u отличается от проверенной версии.");
    data[offset] = 0x20;
   }
   string temp = path + ".flash-fix-" + Guid.NewGuid().ToString("N") + ".tmp";
   string backup = path + ".before-flash-fix-" + Guid.NewGuid().ToString("N") + ".bak";
   try {
    File.WriteAllBytes(temp, data);
    // The staged copy must hash to the expected patched value. The live file is hashed again to
    // catch changes made since it was read.
    if(!string.Equals(UpdateCore.Hash(temp), expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Проверка исправленного NWindow.u не прошла.");
    if(!string.Equals(UpdateCore.Hash(path), hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("NWindow.u изменился во время подготовки исправления.");
    // File.Replace keeps the earlier file under a uniquely named backup, which stays in place
    // after success. If the replaced file does not verify, that backup is put back.
    File.Replace(temp, path, backup);
    if(!string.Equals(UpdateCore.Hash(path), expected, StringComparison.OrdinalIgnoreCase)){ File.Replace(backup, path, null); throw new IOException("Не удалось подтвердить исправление NWindow.u."); }
    return true;
   } finally { if(File.Exists(temp)) File.Delete(temp); }
  }
 }
}
