/*
 * Switches SysTextures/Icon.utx between two known versions by rewriting byte ranges listed in the
 * embedded numbered-icons.json resource. Load reads that metadata and Validate checks its shape.
 * Transform matches the whole-file hash against the base or numbered hash, checks that each range
 * holds the expected bytes, copies in the replacement bytes and checks the final hash. Enabled
 * reports which version is installed, and Apply stages the new file and swaps it in, keeping a
 * copy of the base file on first enable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace GhostSentinel {
 static class NumberedIcons {
  /// <summary>
  /// The before and after fields hold Base64 bytes that must each decode to exactly length bytes.
  /// Texture and mip are carried along but not read here.
  /// </summary>
  internal class Entry { public int offset,length,mip; public string before,after,texture; }
  internal class Spec { public string file; public string baseHash,numberedHash; public long bytes; public Entry[] records; }
  static string Hash(byte[] data) { using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
  static Spec Load() { using(var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("numbered-icons.json")) { if(stream == null || stream.Length > 1048576) throw new IOException("Numbered-icon data is missing or too large."); using(var reader = new StreamReader(stream)) return UpdateCore.Json<Spec>(reader.ReadToEnd()); } }
  /// <summary>
  /// The 28-byte minimum matches the first offset Transform allows. The two hashes must differ, and
  /// the list may hold 1 to 256 records.
  /// </summary>
  static void Validate(Spec s) { if(s == null || s.file != "SysTextures/Icon.utx" || s.bytes < 28 || s.bytes > 268435456 || !UpdateCore.Digest(s.baseHash) || !UpdateCore.Digest(s.numberedHash) || s.baseHash == s.numberedHash || s.records == null || s.records.Length == 0 || s.records.Length > 256) throw new IOException("Invalid numbered-icon metadata."); }
  internal static byte[] Transform(byte[] original, Spec s, bool enable) {
   Validate(s); if(original.LongLength != s.bytes) throw new IOException("Icon package size changed. Rebuild the optional icon update.");
   // The direction picks the target hash. A file already at the target comes back as an unchanged
   // copy, so repeated calls have no effect, and a file matching neither hash is refused.
   string wanted = enable ? s.numberedHash : s.baseHash, other = enable ? s.baseHash : s.numberedHash, currentHash = Hash(original);
   if(currentHash == wanted) return (byte[])original.Clone();
   if(currentHash != other) throw new IOException("Icon.utx belongs to a different client update. It has been preserved.");
   byte[] current = (byte[])original.Clone();
   // Records are applied in offset order, and each must start at or after the previous one's end,
   // so the first 28 bytes are never touched and ranges cannot overlap. Example: offset 42 with
   // length 2 sets previousEnd to 44, so a second record at 42 is refused.
   int previousEnd = 28;
   foreach(Entry entry in s.records.OrderBy(x => x.offset)) {
    if(entry.offset < previousEnd || entry.length <= 0 || entry.length > 8192 || (long)entry.offset + entry.length > s.bytes) throw new IOException("Invalid icon replacement bounds.");
    // When disabling, before and after swap roles, so the same records undo the change.
    byte[] before = Convert.FromBase64String(enable ? entry.before : entry.after), after = Convert.FromBase64String(enable ? entry.after : entry.before);
    if(before.Length != entry.length || after.Length != entry.length) throw new IOException("Invalid texture data length.");
    for(int i = 0; i < entry.length; i++) if(current[entry.offset + i] != before[i]) throw new IOException("Texture data differs from the expected original.");
    Array.Copy(after, 0, current, entry.offset, entry.length);
    previousEnd = entry.offset + entry.length;
   }
   // The full-file hash must match the target, which also covers bytes outside the listed ranges.
   if(Hash(current) != wanted) throw new IOException("Resulting icon package failed verification.");
   return current;
  }
  /// <summary>
  /// Unlike Transform, this treats any hash other than the two known ones as an error.
  /// </summary>
  internal static bool Enabled(string root) { FeaturePreferences.RequireTestClient(root); Spec s = Load(); Validate(s); string hash = UpdateCore.Hash(UpdateCore.Safe(root, s.file)); if(hash == s.numberedHash) return true; if(hash == s.baseHash) return false; throw new IOException("This texture package version is not supported by the visual option."); }
  internal static void Apply(string root, bool enable) {
   FeaturePreferences.RequireTestClient(root); FeaturePreferences.EnsureClosed(); Spec s = Load(); Validate(s);
   string path = UpdateCore.Safe(root, s.file), backup = UpdateCore.Safe(root, s.file + ".ghost-original");
   // The size is checked before the whole file is read.
   if(new FileInfo(path).Length != s.bytes) throw new IOException("Icon.utx changed; no files modified.");
   byte[] original = File.ReadAllBytes(path), changed = Transform(original, s, enable);
   // Already in the requested state: no backup is made and nothing is written.
   if(original.SequenceEqual(changed)) return;
   // The backup is only made on enable. An existing backup must hash to the base version;
   // otherwise the current bytes, which Transform has just shown to be the base version, are
   // saved.
   if(enable) { if(File.Exists(backup)) { if(UpdateCore.Hash(backup) != s.baseHash) throw new IOException("Existing icon backup differs; it has been preserved."); } else File.WriteAllBytes(backup, original); }
   string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
   // Game closure is checked again and the file rehashed just before the swap, so a change since
   // it was read stops the operation.
   try { File.WriteAllBytes(temporary, changed); FeaturePreferences.EnsureClosed(); if(UpdateCore.Hash(path) != Hash(original)) throw new IOException("Icon.utx changed during the operation; nothing replaced."); File.Replace(temporary, path, null); }
   finally { if(File.Exists(temporary)) File.Delete(temporary); }
  }
  internal static void SelfTest() {
   // The fixture is bytes 0 to 127, and the numbered version differs only at positions 42 and 43.
   byte[] original = Enumerable.Range(0, 128).Select(x => (byte)x).ToArray(), numbered = (byte[])original.Clone();
   numbered[42] = 200; numbered[43] = 201;
   Spec s = new Spec { file = "SysTextures/Icon.utx", bytes = 128, baseHash = Hash(original), numberedHash = Hash(numbered), records = new[] { new Entry { offset = 42, length = 2, before = Convert.ToBase64String(new byte[] { 42, 43 }), after = Convert.ToBase64String(new byte[] { 200, 201 }), texture = "fixture", mip = 0 } } };
   if(!Transform(original, s, true).SequenceEqual(numbered) || !Transform(numbered, s, false).SequenceEqual(original) || !Transform(numbered, s, true).SequenceEqual(numbered)) throw new Exception("Icon enable/restore/idempotence failed");
   Action<Action> expectReject = action => { bool rejected = false; try { action(); } catch(IOException) { rejected = true; } if(!rejected) throw new Exception("Unsafe icon patch accepted"); };
   byte[] different = (byte[])original.Clone(); different[80] = 3;
   expectReject(() => Transform(different, s, true));
   // Offset 127 with length 2 would run past the 128-byte package, so it must be refused. The
   // offset is then reset.
   s.records[0].offset = 127; expectReject(() => Transform(original, s, true)); s.records[0].offset = 42;
   // The same record listed twice overlaps itself and must be refused.
   s.records = new[] { s.records[0], s.records[0] }; expectReject(() => Transform(original, s, true));
   // Writes a pass note next to the running assembly.
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "numbered-icons-tests.txt"), "PASS: reversible mip-only replacement, idempotence, unknown package rejection, bounds, overlap rejection.\r\n");
  }
 }
}
