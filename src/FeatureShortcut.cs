using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace GhostSentinel {
 static class FeatureShortcut {
  /// <summary>
  /// Writes GhostSentinel.lnk on the desktop: the running launcher with --client "root", started in
  /// its own folder. The file is a shell link in its documented binary form (MS-SHLLINK), written
  /// directly so no COM is needed: the header, a LinkInfo with the local target path in ANSI and
  /// Unicode, then the working directory and the arguments as counted UTF-16 strings.
  /// </summary>
  internal static void Create(string root) {
   string target = Assembly.GetExecutingAssembly().Location, arguments = "--client \"" + Path.GetFullPath(root) + "\"";
   string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
   Directory.CreateDirectory(desktop);
   byte[] ansi = Encoding.Default.GetBytes(target + "\0"), unicode = Encoding.Unicode.GetBytes(target + "\0");
   // LinkInfo offsets: a 0x24-byte header, a 0x11-byte VolumeID with an empty label, then the
   // ANSI path, an empty ANSI suffix, the Unicode path and an empty Unicode suffix.
   int basePath = 0x24 + 0x11, suffix = basePath + ansi.Length, basePathUnicode = suffix + 1, suffixUnicode = basePathUnicode + unicode.Length;
   using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(desktop, "GhostSentinel.lnk")))) {
    // ShellLinkHeader. Flags: HasLinkInfo, HasWorkingDir, HasArguments, IsUnicode. Times stay
    // zero; ShowCommand 1 is a normal window.
    writer.Write(0x4C); writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); writer.Write(0xB2); writer.Write(0x20); writer.Write(new byte[24]);
    writer.Write((int)new FileInfo(target).Length); writer.Write(0); writer.Write(1); writer.Write(new byte[12]);
    // LinkInfo, flag VolumeIDAndLocalBasePath, and its VolumeID of a fixed drive (type 3).
    writer.Write(suffixUnicode + 2); writer.Write(0x24); writer.Write(1); writer.Write(0x24); writer.Write(basePath); writer.Write(0); writer.Write(suffix); writer.Write(basePathUnicode); writer.Write(suffixUnicode);
    writer.Write(0x11); writer.Write(3); writer.Write(0); writer.Write(0x10); writer.Write((byte)0);
    writer.Write(ansi); writer.Write((byte)0); writer.Write(unicode); writer.Write((short)0);
    foreach (string text in new[] { Path.GetDirectoryName(target), arguments }) { writer.Write((short)text.Length); writer.Write(Encoding.Unicode.GetBytes(text)); }
    // The empty ExtraData terminal block.
    writer.Write(0);
   }
  }
 }
}
