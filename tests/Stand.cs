using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GhostSentinel.Tests
{
    /// <summary>
    /// Runs the built programs and makes stand-in clients with stubs/make-client.py.
    /// </summary>
    static class Stand
    {
        internal const string Refusal = "Лицензия отклонена: тестовый сервер GhostSentinel не выдаёт лицензий.";
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The built launcher beside the tests; the copy loaded into this process may be shadow-copied
        /// elsewhere, and in-process code sees that one as the running launcher.
        /// </summary>
        internal static readonly string Launcher = Path.Combine(Bin, "GhostSentinel.exe"), Loaded = typeof(UpdateCore).Assembly.Location;

        static string Repo()
        {
            for (string dir = Bin; dir != null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "stubs", "make-client.py"))) return dir;
            throw new DirectoryNotFoundException("stubs/make-client.py not found above " + Bin);
        }

        internal static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "gs-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string Client()
        {
            string root = Folder();
            if (Run("python3", out string output, Path.Combine(Repo(), "stubs", "make-client.py"), root) != 0) throw new Exception(output);
            return root;
        }

        /// <summary>
        /// A failure would show a MessageBox that waits forever under Xvfb, so each run has a time limit.
        /// </summary>
        internal static int Run(string program, out string output, params string[] args)
        {
            var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Bin };
            using (Process process = Process.Start(start))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(program + " " + start.Arguments + " did not finish"); }
                output = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }
    }
}
