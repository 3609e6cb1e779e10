/*
 * Checks protected patch files in a client folder against a signed list. ParseEnvelope loads an
 * embedded public key and checks the envelope fields. It then verifies an RSA SHA-256 signature
 * over a fixed prefix plus the payload, and checks the decoded list's schema, file count, entries
 * and a hash of its sorted file names. VerifyEnvelope checks each listed file through
 * TargetArrowOptions or CustomSystemMsg and returns the count. Verify reads the envelope from the
 * folder root first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GhostSentinel {
 public static class PatchIntegrity {
  const int RequiredCount = 308;
  const string RequiredPathsHash = "0ebfd48e42349c30b2c82bd7f8362b5dbd858dc29d7d4e1e292d4eb176e4d901";
  const string PriorCombatPathsHash = "11218419acb6e33a903b690d868ed72089fd5bde6cdee4eec290e5bf66f6b93b";
  static string HashBytes(byte[] data) { using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// The signature covers this prefix plus the payload, so a signature over the same payload
  /// without this prefix will not verify.
  /// </summary>
  static byte[] Message(byte[] data) { byte[] prefix = Encoding.UTF8.GetBytes("GhostSentinel.signed.v1\nlaunch-assets\n"), all = new byte[prefix.Length + data.Length]; Buffer.BlockCopy(prefix, 0, all, 0, prefix.Length); Buffer.BlockCopy(data, 0, all, prefix.Length, data.Length); return all; }
  internal static string FilePath(string root, string relative) { return UpdateCore.Safe(root, relative); }
  public static int Verify(string root){ string path = UpdateCore.Safe(root, "GhostSentinel-launch.portable.signed.json"); if(!File.Exists(path) || new FileInfo(path).Length > 131072) throw new IOException("Подписанный список защищённого патча отсутствует."); return VerifyEnvelope(root, File.ReadAllText(path)); }
  public static int VerifyEnvelope(string root, string signedText){
   AssetList list = ParseEnvelope(signedText);
   foreach(var asset in list.files) {
    string path = FilePath(root, asset.file);
    // A file passes if either matcher accepts it; otherwise the error names the file.
    if(!TargetArrowOptions.MatchesSigned(root, asset.file, path, asset.bytes, asset.sha256) && !CustomSystemMsg.MatchesSigned(root, asset.file, path, asset.bytes, asset.sha256)) throw new IOException("Файл патча изменён: " + asset.file);
   }
   return list.files.Length;
  }
  /// <summary>
  /// The key must be public-only and 3072 bits, which gives a 384-byte signature, checked before
  /// verifying. Five file counts are accepted, each paired with its own hash of the names.
  /// Duplicate names are caught ignoring case, while the hashed text is the names sorted ordinally
  /// and joined with "\n". PersistKeyInCsp is false, so the imported key is not kept in a key
  /// container.
  /// </summary>
  public static AssetList ParseEnvelope(string signedText){ Key key; using(var release = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-trust.json")){ if(release == null || release.Length > 8192) throw new IOException("Нет открытого ключа издателя."); using(var reader = new StreamReader(release)) key = UpdateCore.Json<Key>(reader.ReadToEnd()); } if(key == null || !UpdateCore.Digest(key.keyId) || string.IsNullOrEmpty(key.publicXml)) throw new IOException("Некорректный ключ издателя."); Envelope env = UpdateCore.Json<Envelope>(signedText); if(env == null || env.schema != 1 || env.algorithm != "RS256" || env.kind != "launch-assets" || env.keyId != key.keyId) throw new IOException("Неверная подпись списка патча."); byte[] data = Convert.FromBase64String(env.payload ?? ""), sig = Convert.FromBase64String(env.signature ?? ""); if(data.Length == 0 || data.Length > 65536 || sig.Length != 384) throw new IOException("Неверный размер подписанного списка."); using(var rsa = new System.Security.Cryptography.RSACryptoServiceProvider()){ rsa.PersistKeyInCsp = false; rsa.FromXmlString(key.publicXml); if(!rsa.PublicOnly || rsa.KeySize != 3072 || !rsa.VerifyData(Message(data), System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), sig)) throw new IOException("Подпись патча не подтверждена."); } AssetList list = UpdateCore.Json<AssetList>(Encoding.UTF8.GetString(data)); if(list == null || list.schema != 3 || string.IsNullOrEmpty(list.build) || list.files == null || (list.files.Length != RequiredCount && list.files.Length != 302 && list.files.Length != 300 && list.files.Length != 299 && list.files.Length != 291)) throw new IOException("Неполный список защищённого патча."); HashSet<string> unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var asset in list.files) { if(asset == null || string.IsNullOrEmpty(asset.file) || !unique.Add(asset.file) || !UpdateCore.Digest(asset.sha256) || asset.bytes <= 0 || asset.bytes > 536870912) throw new IOException("Некорректная запись списка патча."); } string joined = string.Join("\n", unique.OrderBy(name => name, StringComparer.Ordinal).ToArray()); if(HashBytes(Encoding.UTF8.GetBytes(joined)) != (list.files.Length == 291 ? "6c399653e5915b0d1740c48969c51446410bcf6484c06e99b2cf0f2996636681" : list.files.Length == 299 ? "6899d466a2d6eb08688bc95502d95b411512fbbf4e8c415bd256e924fa7adb59" : list.files.Length == 300 ? "1d51d7dc8ca63d5a1a5a1927ad18598bf696bfebec446e57e0596a493337d4da" : list.files.Length == 302 ? PriorCombatPathsHash : RequiredPathsHash)) throw new IOException("Состав файлов защищённого патча изменён."); return list; }
  public class Key { public string keyId, publicXml; }
  public class Envelope { public int schema; public string algorithm, keyId, kind, payload, signature; }
  /// <summary>
  /// Bytes must be from 1 up to 512 MiB (536870912), and sha256 must pass UpdateCore.Digest.
  /// </summary>
  public class Asset { public string file, sha256; public long bytes; }
  public class AssetList { public int schema; public string build; public Asset[] files; }
 }
}
