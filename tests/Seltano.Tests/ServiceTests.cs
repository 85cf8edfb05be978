/*
 * Runs Seltano as a service over a temporary spool folder and checks what happens to a job file
 * dropped into a printer folder. Spool writes into the shared data folder so that Old is recorded
 * as the current printer. Each test saves receipt settings before the service starts, because the
 * service reads them when it runs.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Seltano.Tests
{
    public class ServiceTests
    {
        static readonly byte[] Receipt = Encoding.UTF8.GetBytes("\x1b@مطعم السلام\nرقم الطلب: 507\n\x1dVA\x03");

        // A spool with the printers Receipt and Old, where Old still keeps printed jobs from before.
        static string Spool()
        {
            string spool = Run.Temp();
            Directory.CreateDirectory(Path.Combine(spool, "Receipt"));
            Directory.CreateDirectory(Path.Combine(spool, "Old"));
            // The first test expects the service to move this value to the configured printer and
            // set Old to 0.
            File.WriteAllText(Path.Combine(spool, "Old", "attributes"), "256");
            Directory.CreateDirectory(App.DataDir);
            File.WriteAllText(Path.Combine(App.DataDir, "printer.txt"), "Old");
            return spool;
        }

        [Fact]
        public void PrintedReceiptReachesTheServer()
        {
            string spool = Spool(), job = Path.Combine(spool, "Receipt", "7");
            using (var server = new StubServer())
            {
                Settings.SaveReceipts("Receipt", server.Url, server.Token());
                using (Run.Service(spool))
                {
                    File.WriteAllBytes(job, Receipt);
                    // Passes only when the server holds exactly 507 and the job file is gone; on
                    // timeout the message shows what the server had.
                    Assert.True(Run.Until(() => server.Numbers() == "507" && !File.Exists(job)), "numbers: " + server.Numbers());
                }
            }
            Assert.Equal("Receipt", File.ReadAllText(Path.Combine(App.DataDir, "printer.txt")));
            Assert.Equal("256", File.ReadAllText(Path.Combine(spool, "Receipt", "attributes")).Trim());
            Assert.Equal("0", File.ReadAllText(Path.Combine(spool, "Old", "attributes")).Trim());
        }

        [Fact]
        public void RefusedTokenLeavesTheJobQueued()
        {
            string spool = Spool(), job = Path.Combine(spool, "Receipt", "3"), log = Path.Combine(App.DataDir, "log.txt");
            // Removing any earlier log means a match can only come from this run.
            File.Delete(log);
            using (var server = new StubServer())
            {
                Settings.SaveReceipts("Receipt", server.Url, "not-issued");
                // The job exists before the service starts, so it is found while the refused token
                // is in use.
                File.WriteAllBytes(job, Receipt);
                using (Run.Service(spool))
                {
                    Assert.True(Run.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("unknown terminal")));
                }
                Assert.True(File.Exists(job));
                Assert.Equal("", server.Numbers());
            }
        }
    }
}
