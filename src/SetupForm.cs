/*
 * Shows the setup window and runs the install on the UI thread from its main button. When the web
 * view runtime is missing, the button fetches it first and checks it again afterwards. After
 * success the same button opens the installed program and closes the window. On failure it stays
 * usable for a retry, with a message chosen by the phase and the kind of failure. When the program
 * is already installed, a second button hands removal to the installed copy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Seltano {
    class SetupForm : Form {
        static readonly Color Brand = Color.FromArgb(15, 163, 90), Ink = Color.FromArgb(22, 31, 49), Muted = Color.FromArgb(107, 114, 128);
        readonly string server;
        readonly Button install = new Button();
        readonly Label status = new Label();
        /// <summary>
        /// Set once Install succeeds; it switches the main button from installing to opening the
        /// program.
        /// </summary>
        bool finished;

        public SetupForm(string server) {
            // The server is passed unchanged to Installer.Install.
            this.server = server;
            Text = "جاهز · التثبيت";
            // Child locations below are given from the left, and RightToLeftLayout mirrors them
            // for the right-to-left text.
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 11);
            ClientSize = new Size(460, 320);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            Controls.Add(new Label { Text = "جاهز", Font = new Font("Segoe UI", 24, FontStyle.Bold), ForeColor = Brand, AutoSize = true, Location = new Point(24, 18) });
            // Checked once while the window is built; the labels and buttons do not change if the
            // state changes later.
            bool existing = Installer.IsInstalled();
            Controls.Add(new Label {
                Text = existing
                    ? "جاهز مثبّت على هذا الكمبيوتر. اضغط «تحديث» لتثبيت هذه النسخة."
                    : "لوحة التحكم والكاشير والمطبخ في برنامج واحد. بعد التثبيت، أنشئ حسابك أو سجّل الدخول من داخل البرنامج.",
                ForeColor = Ink, Location = new Point(24, 72), Size = new Size(412, 72)
            });
            status.Location = new Point(24, 150); status.Size = new Size(412, 108); status.ForeColor = Muted;
            Controls.Add(status);

            install.Text = existing ? "تحديث" : "تثبيت";
            install.Location = new Point(286, 264); install.Size = new Size(150, 38);
            install.BackColor = Brand; install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; install.FlatAppearance.BorderSize = 0;
            install.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            // Before success a click installs; after success it opens the program and closes
            // setup.
            install.Click += (s, e) => { if (!finished) DoInstall(); else { Installer.OpenWindow(); Close(); } };
            Controls.Add(install);
            AcceptButton = install;

            if (existing) {
                var rm = new Button { Text = "إزالة جاهز", Location = new Point(24, 264), Size = new Size(150, 38), FlatStyle = FlatStyle.Flat, ForeColor = Muted };
                // Removal runs from the installed executable, not this setup copy, and setup
                // closes without waiting.
                rm.Click += (s, e) => { Process.Start(App.InstallExe, "/uninstall"); Close(); };
                Controls.Add(rm);
            }
        }

        void DoInstall() {
            // Disabled so a second click cannot start another install while this one blocks the UI
            // thread.
            install.Enabled = false;
            SetStatus("جارٍ التثبيت…", false);
            // The calls below block the UI thread, so DoEvents lets the status text paint first.
            Application.DoEvents();
            bool gettingWebView2 = false;
            try {
                if (!Installer.HasWebView2()) {
                    gettingWebView2 = true;
                    SetStatus("جارٍ تنزيل مكوّن العرض من مايكروسوفت… قد يستغرق دقيقة.", false);
                    Application.DoEvents();
                    Installer.InstallWebView2();
                    // The runtime setup's own result is not trusted; the registry is checked
                    // again, and a still-missing runtime counts as a failure of that phase.
                    if (!Installer.HasWebView2()) throw new InvalidOperationException("WebView2 setup finished but WebView2 is still missing");
                    // Cleared so failures inside Install are not reported as runtime problems.
                    gettingWebView2 = false;
                }
                Installer.Install(server);
                SetStatus("تم التثبيت. تجد «جاهز» على سطح المكتب، ويفتح وحده عند تشغيل الكمبيوتر.", false);
                install.Text = "افتح جاهز"; install.Enabled = true; finished = true;
            } catch (Exception ex) {
                // Re-enabled for a retry while finished stays false, so the next click installs
                // again.
                install.Enabled = true;
                Log.Write("install failed " + ex);
                // The message ends with the path of log.txt in the data folder, where the failure
                // was just written.
                SetStatus(FailureMessage(ex, gettingWebView2) + "\nالتفاصيل في: " + Path.Combine(App.DataDir, "log.txt"), true);
            }
        }

        static string FailureMessage(Exception e, bool gettingWebView2) {
            // The checks run in order: a download failure in the runtime phase, any other runtime
            // failure, access denials, file I/O errors, then a generic message.
            if (gettingWebView2 && e is WebException) {
                return "تعذّر تنزيل مكوّن العرض من مايكروسوفت. تأكد من اتصال الإنترنت ثم حاول مرة أخرى.";
            }
            if (gettingWebView2) {
                return "تعذّر تثبيت مكوّن العرض من مايكروسوفت. ثبّت Microsoft Edge WebView2 ثم حاول مرة أخرى.";
            }
            if (e is UnauthorizedAccessException || e is System.Security.SecurityException) {
                return "برنامج الحماية منع التثبيت. اسمح لـ«جاهز» في برنامج الحماية ثم حاول مرة أخرى.";
            }
            if (e is IOException) {
                return "ملف من «جاهز» مفتوح أو محجوز. أغلق «جاهز» وأوقف برنامج الحماية مؤقتًا ثم حاول مرة أخرى.";
            }
            return "تعذّر التثبيت. أعد تشغيل الكمبيوتر ثم حاول مرة أخرى.";
        }

        void SetStatus(string text, bool error) {
            // Error text turns red; otherwise the ink colour replaces the muted colour set at
            // startup.
            status.Text = text; status.ForeColor = error ? Color.FromArgb(192, 38, 38) : Ink;
        }
    }
}
