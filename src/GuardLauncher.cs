using System;
using System.Diagnostics;
using System.IO;

namespace GhostSentinel {
 /// <summary>
 /// Starts the protected client for UpdateCore.Play once the licence server has issued a fresh
 /// runtime ticket and the personal package and launch settings are current.
 /// </summary>
 static class GuardLauncher {
  /// <summary>
  /// A runtime ticket lives 60 s. An expiry up to ClockTolerance seconds in the past counts as just
  /// expired; further back, the local clock is ahead.
  /// </summary>
  const long TicketLifetime = 60, ClockTolerance = 15;
  internal static string LastError { get; private set; }
  /// <summary>
  /// True when a running process's main module is that file; processes that cannot be read are
  /// skipped.
  /// </summary>
  internal static bool GameRunning(string executable) {
   string wanted = Path.GetFullPath(executable);
   foreach (Process process in Process.GetProcesses()) {
    using (process) {
     try { if (string.Equals(Path.GetFullPath(process.MainModule.FileName), wanted, StringComparison.OrdinalIgnoreCase)) return true; }
     catch (Exception) { }
    }
   }
   return false;
  }
  /// <summary>
  /// Null for a fresh ticket, otherwise why it is refused. Both values are Unix seconds.
  /// </summary>
  internal static string TicketTimeError(long expires, long now) {
   if (expires - now > TicketLifetime) return "Часы компьютера отстают: билет запуска выдан позже, чем показывает компьютер. Включи синхронизацию времени и повтори запуск.";
   if (expires > now) return null;
   if (now - expires > ClockTolerance) return "Часы компьютера спешат: по ним билет запуска уже давно просрочен. Включи синхронизацию времени и повтори запуск.";
   return "Билет запуска истёк, пока клиент готовился к запуску. Нажми «Играть» ещё раз.";
  }
  /// <summary>
  /// args[0] is the client root. Returns 0 once the client was started, else 1 with LastError set.
  /// </summary>
  internal static int Main(string[] args, Action<ProgressInfo> report) {
   LastError = null;
   try {
    string root = args[0];
    ProcessStartInfo start = new UpdateCore(root, null, report).LaunchInfo();
    if (GameRunning(start.FileName)) throw new IOException("Игра уже запущена из этой папки.");
    string clock = TicketTimeError(LicenseClient.RuntimeTicket(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    if (clock != null) throw new IOException(clock);
    VariantInstaller.Install(root, report);
    NWindowCompatibility.Ensure(root);
    TacticalSignOptions.Apply(root);
    MiddleButtonOptions.Save(root, true);
    using (Process.Start(start)) { }
    return 0;
   } catch (Exception e) { LastError = e.Message; return 1; }
  }
 }
}
