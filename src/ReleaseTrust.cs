/*
 * Checks publisher-signed JSON envelopes and returns their inner text only after RSA verification
 * succeeds. Verify loads the public key from an embedded resource and passes it to VerifyWithKey,
 * which checks kind, sizes, envelope fields and key id, verifies an RSA SHA-256 signature over
 * Message(kind, payload), then decodes the payload as strict UTF-8. CheckInstall uses this to
 * confirm that the manifest an update will act on has the same version and file lists as the
 * signed one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GhostSentinel
{
    internal static class ReleaseTrust
    {
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes, the limit on the decoded payload.
        /// </summary>
        private const int MaxPayload = 4 << 20;
        internal sealed class PublicKey
        {
            public string keyId { get; set; }
            public string publicXml { get; set; }
        }
        internal sealed class Envelope
        {
            public int schema { get; set; }
            public string algorithm { get; set; }
            public string keyId { get; set; }
            public string kind { get; set; }
            public string payload { get; set; }
            public string signature { get; set; }
        }
        /// <summary>
        /// Signed bytes are a fixed header line, the kind and a newline, then the raw payload;
        /// including kind makes a signature for one kind fail for any other.
        /// </summary>
        internal static byte[] Message(string kind, byte[] payload)
        {
            byte[] header = Encoding.UTF8.GetBytes("GhostSentinel.signed.v1\n" + kind + "\n");
            var data = new byte[header.Length + payload.Length]; Buffer.BlockCopy(header, 0, data, 0, header.Length); Buffer.BlockCopy(payload, 0, data, header.Length, payload.Length); return data;
        }
        internal static PublicKey Key()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-trust.json"))
            {
                // Rejects a key resource above 8 KB before reading it.
                if (stream == null || stream.Length > 8192) throw new IOException("Publisher trust key is missing.");
                using (var reader = new StreamReader(stream)) return UpdateCore.Json<PublicKey>(reader.ReadToEnd());
            }
        }
        public static string Verify(string text, string kind) { return VerifyWithKey(text, kind, Key()); }
        internal static string VerifyWithKey(string text, string kind, PublicKey key)
        {
            if (kind != "patch-manifest" && kind != "launcher-release" && kind != "distribution-receipt") throw new IOException("Unknown signed document kind.");
            // 6291456 is 6 MiB of text; base64 grows data by a third, so a full 4 MiB payload
            // (about 5.3 MiB encoded) fits with room for the other fields.
            if (text == null || text.Length > 6291456) throw new IOException("Signed update metadata is missing or too large.");
            try
            {
                if (key == null || !UpdateCore.Digest(key.keyId) || string.IsNullOrEmpty(key.publicXml)) throw new IOException("Invalid publisher trust configuration.");
                var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 6291456;
                var envelope = serializer.Deserialize<Envelope>(text.TrimStart('\uFEFF'));
                // The envelope's kind and keyId must equal the requested kind and the trusted key
                // id, so a document for another purpose or key fails here before any crypto.
                if (envelope == null || envelope.schema != 1 || envelope.algorithm != "RS256" || envelope.kind != kind || envelope.keyId != key.keyId || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature)) throw new IOException("Unknown publisher or unsigned update metadata.");
                byte[] payload = Convert.FromBase64String(envelope.payload), signature = Convert.FromBase64String(envelope.signature);
                // A 3072-bit key gives signatures of exactly 384 bytes, so other lengths are
                // refused early.
                if (payload.Length == 0 || payload.Length > MaxPayload || signature.Length != 384) throw new IOException("Invalid signed update size.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // PersistKeyInCsp false keeps the imported key out of a stored key container;
                    // the PublicOnly check refuses trust XML that carries private key parts.
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(key.publicXml);
                    if (!rsa.PublicOnly || rsa.KeySize != 3072 || !rsa.VerifyData(Message(kind, payload), CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("Publisher signature verification failed. Your game files have not been changed.");
                }
                // throwOnInvalidBytes is true, so a non-UTF-8 payload raises an
                // ArgumentException-derived error that the filter below turns into IOException.
                return new UTF8Encoding(false, true).GetString(payload);
            }
            catch (IOException) { throw; }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { throw new IOException("Invalid signed update metadata.", ex); }
        }
        public static void CheckInstall(CheckResult result)
        {
            if (result == null) throw new IOException("Missing update result.");
            // The verified payload is parsed as a Manifest and compared field by field with
            // result.manifest.
            var signed = UpdateCore.Json<Manifest>(Verify(result.signedMetadata, "patch-manifest"));
            var manifest = result.manifest;
            if (manifest == null || signed == null || manifest.schema != signed.schema || manifest.version != signed.version || manifest.minimumUpdaterVersion != signed.minimumUpdaterVersion || !SameFiles(manifest.files, signed.files) || !SameFiles(manifest.baseClientDependencies, signed.baseClientDependencies)) throw new IOException("Update plan changed after publisher verification.");
        }
        /// <summary>
        /// Order-sensitive: the same entries in another order count as different. download must be
        /// missing on both sides or equal in name, hash and size.
        /// </summary>
        private static bool SameFiles(FileEntry[] a, FileEntry[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                FileEntry left = a[i], right = b[i];
                if (left == null || right == null || left.file != right.file || left.sha256 != right.sha256 || left.bytes != right.bytes) return false;
                if (left.download != null || right.download != null) { if (left.download == null || right.download == null || left.download.name != right.download.name || left.download.sha256 != right.download.sha256 || left.download.bytes != right.download.bytes) return false; }
            }
            return true;
        }
    }
}
