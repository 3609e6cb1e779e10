using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;

namespace GhostSentinel {
 /// <summary>
 /// Reads and writes the client's "Lineage2Ver413" files (User.ini, SystemMsg tables). Plain files
 /// pass through unchanged, so callers need not know which form they were given.
 /// </summary>
 static class L2Ini413 {
  /// <summary>
  /// One character per byte, so bytes -> text -> bytes gives back the same bytes.
  /// </summary>
  internal static readonly Encoding ByteText = Encoding.GetEncoding(28591);
  static readonly byte[] Header = Encoding.Unicode.GetBytes("Lineage2Ver413");
  // Layout: the 28-byte UTF-16LE header "Lineage2Ver413", then 128-byte blocks. Each block is the
  // big-endian RSA value c = m^d mod n, read back as m = c^e mod n. In m, bytes 0-2 are zero, byte
  // 3 counts the data bytes (1..124) and the data ends the block. The data of all blocks in order
  // is the plain length as a little-endian Int32, then the plain bytes compressed by DeflateStream.
  // The key pair was generated for this project.
  const int Block = 128, Room = 124;
  static readonly BigInteger Modulus = Hex("ad8254f1f30fa2aa0447d5de744e89794a5960c0333f0c957d36994a5cba00a313fb66d0bd2d98963abc152941f792265c268db5d685b28f3f555f86873a836d4f7622aabc73e0f4f71ce64f1d629d7e2588412f138c7616b37aa7813fc8465910b8beb18933caa9ef53bb046d0232d850dc102e4919c21163435a221b036719");
  static readonly BigInteger PublicExponent = 65537;
  static readonly BigInteger PrivateExponent = Hex("28a9b5bcaa490cc7298fa848a51b4ece9525132e9813fba001234d9386ddb48e837d54a030e5c1afdb7dfebb97912cb83eba6e55a23bdd180330bfdd684dc744f122a9b75852ae70f9b6d89e32b98c5b5c36010814320c649ef576dfefac5aee2bbbbe4224c682078a33f2e308d6534c0ca4e9a2e7f188b8c5de99afb19f20dd");
  static BigInteger Hex(string digits) { return BigInteger.Parse("0" + digits, NumberStyles.HexNumber); }
  static BigInteger FromBlock(byte[] data, int offset) { byte[] little = new byte[Block + 1]; for (int i = 0; i < Block; i++) little[i] = data[offset + Block - 1 - i]; return new BigInteger(little); }
  static byte[] ToBlock(BigInteger value) { byte[] little = value.ToByteArray(), block = new byte[Block]; for (int i = 0; i < little.Length && i < Block; i++) block[Block - 1 - i] = little[i]; return block; }
  internal static bool IsEncrypted(byte[] data) { return data.Length >= Header.Length && data.Take(Header.Length).SequenceEqual(Header); }
  internal static byte[] Decode(byte[] data) {
   if (!IsEncrypted(data)) return data;
   const string damaged = "Файл Lineage2Ver413 повреждён.";
   if (data.Length == Header.Length || (data.Length - Header.Length) % Block != 0) throw new IOException(damaged);
   MemoryStream packed = new MemoryStream();
   for (int offset = Header.Length; offset < data.Length; offset += Block) {
    BigInteger cipher = FromBlock(data, offset);
    if (cipher >= Modulus) throw new IOException(damaged);
    byte[] block = ToBlock(BigInteger.ModPow(cipher, PublicExponent, Modulus));
    int count = block[3];
    if (block[0] != 0 || block[1] != 0 || block[2] != 0 || count < 1 || count > Room) throw new IOException(damaged);
    packed.Write(block, Block - count, count);
   }
   byte[] body = packed.ToArray();
   int length = body.Length < 4 ? -1 : BitConverter.ToInt32(body, 0);
   if (length < 0 || length > 64 << 20) throw new IOException(damaged);
   byte[] plain = new byte[length];
   try {
    using (DeflateStream inflate = new DeflateStream(new MemoryStream(body, 4, body.Length - 4), CompressionMode.Decompress)) {
     int read = 0, n;
     while (read < length && (n = inflate.Read(plain, read, length - read)) > 0) read += n;
     if (read != length || inflate.ReadByte() != -1) throw new IOException(damaged);
    }
   } catch (InvalidDataException e) { throw new IOException(damaged, e); }
   return plain;
  }
  internal static byte[] Encode(byte[] plain) {
   MemoryStream packed = new MemoryStream();
   packed.Write(BitConverter.GetBytes(plain.Length), 0, 4);
   using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress, true)) deflate.Write(plain, 0, plain.Length);
   byte[] body = packed.ToArray();
   MemoryStream output = new MemoryStream();
   output.Write(Header, 0, Header.Length);
   for (int offset = 0; offset < body.Length; offset += Room) {
    int count = Math.Min(Room, body.Length - offset);
    byte[] block = new byte[Block]; block[3] = (byte)count; Array.Copy(body, offset, block, Block - count, count);
    output.Write(ToBlock(BigInteger.ModPow(FromBlock(block, 0), PrivateExponent, Modulus)), 0, Block);
   }
   return output.ToArray();
  }
  internal static void SelfTest() {
   byte[] plain = ByteText.GetBytes("[Engine.Input]\r\nMiddleMouse=rmd2\r\n" + new string('x', 300) + "\u00e9\u00ff");
   byte[] encoded = Encode(plain);
   if (!IsEncrypted(encoded) || IsEncrypted(plain) || !Decode(encoded).SequenceEqual(plain) || !Decode(plain).SequenceEqual(plain)) throw new Exception("Lineage2Ver413 round trip failed");
   // A changed byte in the last block must be refused, never decoded into other text.
   encoded[encoded.Length - 5] ^= 0x5a;
   bool rejected = false; try { Decode(encoded); } catch (IOException) { rejected = true; }
   if (!rejected) throw new Exception("Damaged Lineage2Ver413 file accepted");
  }
 }
}
