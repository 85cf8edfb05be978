/*
 * Runs Seltano /app-test against the stub server's dashboard and reads the lines it writes: the
 * page path, then the user agent, then page text. xUnit builds a new instance for each test, so
 * each test gets its own profile folder. Anything the page stores persists across AppTest calls
 * within one test but not between tests.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Seltano.Tests
{
    // The window under Xvfb, with the WebView2 stand-in, against the stub server's dashboard.
    public class WindowTests
    {
        readonly string profile = Run.Temp();

        string[] AppTest(StubServer server)
        {
            string output = Path.Combine(profile, "out.txt");
            // Deleting the previous output keeps a file left by an earlier call from passing the
            // checks.
            File.Delete(output);
            // XDG_DATA_HOME holds App.UserDir, and so the browser profile.
            Assert.Equal(0, Run.Seltano("/app-test " + server.Url + " \"" + output + "\"",
                new Dictionary<string, string> { { "XDG_DATA_HOME", profile } }));
            return File.ReadAllLines(output);
        }

        [Fact]
        public void AppTestWritesTheDashboard()
        {
            // Printer Receipt is saved with no server or token, and the page must show it as the
            // current receipt printer.
            Settings.SaveReceipts("Receipt", "", "");
            using (var server = new StubServer())
            {
                string[] page = AppTest(server);
                Assert.Equal("/dashboard", page[0]);
                Assert.EndsWith(" SeltanoApp/1.2.1", page[1]);
                Assert.Contains("الكمبيوتر: " + System.Environment.MachineName, page);
                Assert.Contains("طابعة الإيصالات الحالية: Receipt", page);
            }
        }

        [Fact]
        public void ReceiptsMessageIsStoredAndOtherHostsStayOutside()
        {
            Settings.SaveReceipts("", "", "");
            using (var server = new StubServer("Kitchen"))   // the page approves itself for Kitchen, then follows its link to another host
            {
                string[] page = AppTest(server);
                Assert.Equal("/dashboard", page[0]);
                Assert.Contains("طابعة الإيصالات الحالية: Kitchen", page);
                Assert.Contains(" اعتماد هذا الجهاز تم الحفظ", page);

                Settings.ReceiptReader saved = Settings.Receipts();
                Assert.Equal("Kitchen", saved.Printer);
                Assert.Equal(server.Url, saved.Server);
                // The token must not appear in receipts.json as written, yet Settings.Receipts
                // returns one the server accepts for posting 12.
                Assert.DoesNotContain(saved.Token, File.ReadAllText(Path.Combine(App.SharedDir, "receipts.json")));
                Api.Send(saved.Server, "POST", "/api/receipts", saved.Token, new Dictionary<string, object> { { "number", "12" } });
                Assert.Equal("12", server.Numbers());
            }
        }

        [Fact]
        public void LanguageStartsArabicAndAChosenOneIsKept()
        {
            using (var server = new StubServer("Kitchen"))   // the page chooses English
            {
                // Both calls share one profile: the first shows ar before the page chooses en, and
                // the second shows en kept from the first run.
                Assert.Contains("اللغة (pnm_lang): ar ← en · العربية | English", AppTest(server));
                Assert.Contains("اللغة (pnm_lang): en ← en · العربية | English", AppTest(server));
            }
        }
    }
}
