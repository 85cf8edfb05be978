/*
 * Opens the dashboard in a WebView2 control inside a single window and keeps navigation to the
 * server's own host, sending other web and mail links to the system's default handler. Start lets
 * only one window run per session, and the form's Load event then runs Init, which prepares the
 * browser, sets the cookies, hooks the navigation, message and key handlers, and opens the
 * dashboard. The page talks back through web messages: an F11 string toggles full screen, and JSON
 * objects ask for the printer list or save the receipt settings. A ten-minute timer checks the
 * installed executable's file version and hands over to it when it is newer than the version this
 * window reports. In test mode the window is transparent and off the taskbar, writes the page's
 * text to a file and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Seltano
{
    // Wraps the site in its own window.
    // Only Seltano pages load in it — anything else opens outside.
    class AppWindow : Form
    {
        readonly string server;
        readonly WebView2 web = new WebView2();
        readonly System.Windows.Forms.Timer updateCheck = new System.Windows.Forms.Timer();
        // Set by the test harness: show nothing, and save what the page is
        // showing once it has settled, so the window can be checked by eye.
        readonly string testOut;
        /// <summary>
        /// True while the window is borderless, so each F11 message flips the state.
        /// </summary>
        bool fullScreen;

        /// <summary>
        /// Always returns 0, whether a window was shown or the wait ran out.
        /// </summary>
        public static int Start(string server, string testOut)
        {
            bool first;
            using (var mutex = new Mutex(true, @"Local\SeltanoApp", out first))
            {
                // `first` is false when another process already holds the named mutex. Test runs
                // skip the wait so they can run beside an open window; otherwise, after 10 seconds
                // without the mutex, no window is shown.
                if (!first && testOut == null)
                {
                    // Only one window at a time: wait briefly for the one
                    // already open to go away.
                    try { if (!mutex.WaitOne(10000)) return 0; }
                    catch (AbandonedMutexException) { }
                }
                Application.Run(new AppWindow(server, testOut));
                return 0;
            }
        }

        AppWindow(string server, string testOut)
        {
            this.server = server;
            this.testOut = testOut;
            Text = "جاهز";
            BackColor = Color.FromArgb(245, 247, 246);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            WindowState = FormWindowState.Maximized;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            if (testOut != null)
            {
                ShowInTaskbar = false;
                Opacity = 0;        // a window cannot be invisible and still paint
                // Overrides the maximised state set above, so a test window keeps its 1280×820
                // size.
                WindowState = FormWindowState.Normal;
            }

            // The WebView2 setup is asynchronous, so it waits until the form is loading rather
            // than running in the constructor.
            Load += async (s, e) => await Init();

            // 600000 ms is ten minutes between update checks.
            updateCheck.Interval = 600000;
            updateCheck.Tick += (s, e) => RestartIfUpdated();
            updateCheck.Start();
        }

        async Task Init()
        {
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(Embedded.LoaderFolder());
                // Test runs get their own profile folder, so their cookies and cache stay apart
                // from the normal window's.
                string folder = Path.Combine(App.UserDir, testOut == null ? "WebView" : "WebView-test");
                var env = await CoreWebView2Environment.CreateAsync(null, folder);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                Log.Write("window failed " + ex.Message);
                // A failure in test mode goes into the output file instead of a dialog, so the
                // harness sees the exception.
                if (testOut != null) { File.WriteAllText(testOut, "ERROR " + ex); Close(); }
                else { Ui.Message("تعذّر فتح نافذة جاهز. أعد تثبيت البرنامج، أو تواصل معنا إن تكررت المشكلة.", true); Close(); }
                return;
            }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Appending a marker lets the server tell these requests apart from an ordinary
            // browser.
            core.Settings.UserAgent = core.Settings.UserAgent + " " + App.UserAgentMark;

            var uri = new Uri(server);

            core.CookieManager.DeleteCookies("pnm_device", server);

            // Start in Arabic unless a language has already been chosen.
            var cookies = await core.CookieManager.GetCookiesAsync(server);
            // The cookie is only added when no cookie with that name exists, so a language the
            // user has picked is kept. It expires after one year.
            if (!cookies.Any(c => c.Name == "pnm_lang"))
            {
                var c = core.CookieManager.CreateCookie("pnm_lang", "ar", uri.Host, "/");
                c.Expires = DateTime.Now.AddYears(1);
                core.CookieManager.AddOrUpdateCookie(c);
            }

            // Pages never get a second window; every popup goes through OpenOutside.
            core.NewWindowRequested += (s, e) => { e.Handled = true; OpenOutside(e.Uri); };
            core.NavigationStarting += (s, e) =>
            {
                Uri dest;
                // Only absolute http or https targets on a different host are cancelled. A
                // different port on the same host still loads here, and other schemes pass through
                // this check.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out dest)
                    && (dest.Scheme == "http" || dest.Scheme == "https")
                    && dest.Host != uri.Host)
                    { e.Cancel = true; OpenOutside(e.Uri); }
            };

            // F11 has to work here too.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('keydown',function(e){if(e.key==='F11'){e.preventDefault();chrome.webview.postMessage('F11');}});");
            core.WebMessageReceived += (s, e) => OnMessage(e);

            // For the test harness only: once the page has settled, save what
            // it is showing, so the window can be checked by eye.
            if (testOut != null)
                core.NavigationCompleted += async (s, e) => await DumpForTest();

            web.CoreWebView2.Navigate(server + "/dashboard");
        }

        void OnMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            string text = null;
            try { text = e.TryGetWebMessageAsString(); } catch { }
            // TryGetWebMessageAsString throws when the message is not a plain string, hence the
            // empty catch; JSON object messages then fall through to parsing.
            if (text == "F11") { SetFullScreen(!fullScreen); return; }

            Dictionary<string, object> msg;
            try { msg = new System.Web.Script.Serialization.JavaScriptSerializer()
                      .Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            // Messages that are not JSON objects, or that have no "type", get no reply.
            if (msg == null || !msg.ContainsKey("type")) return;

            var reply = new Dictionary<string, object>();
            if (Convert.ToString(msg["type"]) == "printers")
            {
                reply["type"] = "printers";
                // These are the printer names as Windows reports them, and the page picks from
                // them.
                reply["list"] = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
                reply["current"] = Settings.Receipts().Printer;
                reply["computer"] = Environment.MachineName;
            }
            else if (Convert.ToString(msg["type"]) == "receipts")
            {
                reply["type"] = "receipts";
                string printer = Convert.ToString(msg["printer"]);
                try
                {
                    Settings.SaveReceipts(printer, Convert.ToString(msg["server"]),
                                          Convert.ToString(msg["token"]));
                    reply["ok"] = true;
                    reply["current"] = printer;
                }
                catch (Exception ex)
                {
                    Log.Write("receipts setting failed " + ex.Message);
                    reply["ok"] = false;
                    // If saving fails, the reply carries the printer still on record, so the page
                    // shows what is really stored.
                    reply["current"] = Settings.Receipts().Printer;
                }
            }
            else return;

            // Only the "printers" and "receipts" types reach here; any other type has already
            // returned without a reply.
            web.CoreWebView2.PostWebMessageAsJson(
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(reply));
        }

        async Task DumpForTest()
        {
            // This runs after each completed navigation. The fixed four-second delay gives the
            // page's scripts time to fill the body.
            await Task.Delay(4000);                 // let the page's own loading finish
            string json = await web.CoreWebView2.ExecuteScriptAsync(
                "location.pathname + '\\n' + navigator.userAgent + '\\n' + document.body.innerText");
            // ExecuteScriptAsync returns its result as JSON, so the string is decoded before
            // writing. The file holds the path, the user agent and the body text, one per line.
            string text = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<string>(json);
            File.WriteAllText(testOut, text, new System.Text.UTF8Encoding(false));
            Close();
        }

        static void OpenOutside(string url)
        {
            Uri target;
            // Only absolute http, https and mailto addresses are handed to the shell. Anything
            // else, including relative or malformed strings, is dropped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out target)
                || (target.Scheme != "http" && target.Scheme != "https" && target.Scheme != "mailto")) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        void SetFullScreen(bool on)
        {
            fullScreen = on;
            FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
            // Going to Normal and then back to Maximized makes Windows size the window again with
            // the new border style.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }

        void RestartIfUpdated()
        {
            try
            {
                var now = new Version(FileVersionInfo.GetVersionInfo(App.InstallExe).FileVersion);
                if (now <= new Version("1.2.1.0")) return;
                Process.Start(App.InstallExe, "/app");
                Close();
            }
            catch { }
        }
    }
}
