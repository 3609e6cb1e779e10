using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GhostSentinel {
 /// <summary>
 /// Sets files of system/ aside for an install: Commit deletes them, while Dispose without Commit
 /// puts them back, so a failed install leaves the old files as they were.
 /// </summary>
 sealed class LegacyModuleMigration : IDisposable {
  readonly List<string[]> moved = new List<string[]>();
  bool settled;
  internal static LegacyModuleMigration Prepare(string root, IEnumerable<string> names) {
   LegacyModuleMigration migration = new LegacyModuleMigration();
   string suffix = ".migrating-" + Guid.NewGuid().ToString("N");
   try {
    foreach (string name in names) {
     string path = UpdateCore.Safe(root, "system/" + name);
     if (!File.Exists(path)) continue;
     File.Move(path, path + suffix);
     migration.moved.Add(new[] { path, path + suffix });
    }
   } catch { migration.Dispose(); throw; }
   return migration;
  }
  internal void Commit() { foreach (string[] item in moved) File.Delete(item[1]); settled = true; }
  public void Dispose() {
   if (settled) return;
   settled = true;
   foreach (string[] item in Enumerable.Reverse(moved)) File.Move(item[1], item[0]);
  }
 }
 /// <summary>
 /// Patch: the client files the launcher may write. All: those and the official base files a
 /// manifest may name as dependencies.
 /// </summary>
 static class ApprovedPaths {
  internal static readonly string[] Patch = VariantInstaller.Names.Select(name => "system/" + name).ToArray();
  internal static readonly string[] All = Patch.Concat(new[] { "system/l2.exe", "system/l2.bin", "system/Core.u", "system/Engine.u", "system/Engine.dll" }).ToArray();
 }
}
