/*
 * Launches the built programs under mono for the tests and ends them afterwards. All paths are
 * derived from the test assembly's own folder, so Seltano.exe and the stub server come from the
 * same build configuration as the tests. Seltano runs one command to completion, and Service keeps
 * /service running against a given spool folder. StubServer starts the HTTP stub on a free local
 * port, and Running kills whichever process it wraps when disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltano.Tests
{
    // Starts the built programs as the README does: Seltano.exe, mono-service and the stub server.
    static class Run
    {
        static readonly DirectoryInfo Bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);   // tests/Seltano.Tests/bin/CONFIG/net48
        /// <summary>
        /// Going up five folders from tests/Seltano.Tests/bin/CONFIG/net48 reaches the folder that
        /// holds tests.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin.FullName, "../../../../.."));
        public static readonly string Config = Bin.Parent.Name;
        public static readonly string Exe = Path.Combine(Root, "bin", Config, "net48", "Seltano.exe");

        public static Process Start(string file, string args, Dictionary<string, string> env = null)
        {
            var p = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // Given variables are added to the inherited environment and override any with the
            // same name.
            foreach (var e in env ?? new Dictionary<string, string>()) p.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(p);
        }

        public static int Seltano(string args, Dictionary<string, string> env = null)
        {
            using (Process p = Start("mono", "\"" + Exe + "\" " + args, env))
            {
                Assert.True(p.WaitForExit(60000), "Seltano.exe " + args + " did not end");
                return p.ExitCode;
            }
        }

        // mono-service runs Seltano.exe /service until disposed.
        public static Running Service(string spool)
        {
            // --no-daemon keeps mono-service in the foreground so Kill on this process can end it.
            // The lock file and WINSPOOL_DIR both point into the test's own spool.
            return new Running(Start("mono-service", "--no-daemon -l:" + Path.Combine(spool, "lock") + " \"" + Exe + "\" /service",
                new Dictionary<string, string> { { "WINSPOOL_DIR", spool } }));
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "seltano-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool Until(Func<bool> done)
        {
            // Polls every 200 ms up to 100 times, about 20 seconds, then checks once more so a
            // condition met during the last sleep still counts. As a result, done may run up to
            // 102 times.
            for (int i = 0; i < 100 && !done(); i++) System.Threading.Thread.Sleep(200);
            return done();
        }
    }

    // Ends the process when the test is done with it, passed or failed.
    class Running : IDisposable
    {
        protected Process process;
        public Running(Process started) { process = started; }
        /// <summary>
        /// Kill throws InvalidOperationException once the process has exited; that is ignored so
        /// Dispose still releases the Process.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
    }

    sealed class StubServer : Running
    {
        public readonly string Url;

        public StubServer(string args = "") : base(null)
        {
            // Binding port 0 lets the system pick a free loopback port, which is then released and
            // passed to the stub.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            string exe = Path.Combine(Run.Root, "stubs/Server/bin", Run.Config, "net48/Server.exe");
            process = Run.Start("mono", "\"" + exe + "\" " + port + " " + args);
            // Blocks until the stub writes its first line, so Url is usable as soon as the
            // constructor returns.
            process.StandardOutput.ReadLine();      // listening
        }

        public string Token()
        {
            using (var web = new WebClient())
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(web.UploadString(Url + "/api/terminals", "{}"))["token"];
        }

        public string Numbers()
        {
            using (var web = new WebClient())
                return string.Join(",", new JavaScriptSerializer().Deserialize<Dictionary<string, List<string>>>(
                    web.DownloadString(Url + "/api/receipts"))["numbers"]);
        }
    }
}
