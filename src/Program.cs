/*
 * Chooses what to run from the first command-line argument. "/service" runs the Windows service,
 * "/parse" writes a receipt file's decoded text, "/app" and "/app-test" open the WebView2 window,
 * and anything else requires elevation before uninstalling or showing the setup form. Main
 * registers the embedded-assembly resolver before anything touches WebView2. Ui provides
 * right-to-left message boxes, and Embedded supplies WebView2 assemblies from resources and the
 * native loader for the current architecture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Seltano
{
    // نقطة الدخول
    internal static class App
    {
        /// <summary>
        /// Version also names the loader folder, so each release extracts its own loader copy.
        /// </summary>
        public const string Version = "1.2.1";
        public const string ServiceName = "Seltano";
        public const string DefaultServer = "https://seltano.example";
        public const string UserAgentMark = "SeltanoApp/" + Version;

        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Seltano");
        public static readonly string InstallExe = Path.Combine(InstallDir, "Seltano.exe");
        /// <summary>
        /// Machine-wide folder where Log writes log.txt, shared by the SYSTEM service and
        /// interactive users.
        /// </summary>
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Seltano");
        // جاهز يطبع للمؤسسة وليس للمستخدم الذي فتح Windows. الخدمة SYSTEM، لذلك الملف المشترك هو جسر الطباعة.
        public static readonly string SharedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeltanoApp");
        /// <summary>
        /// Per-user folder, used for the extracted native loader.
        /// </summary>
        public static readonly string UserDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seltano");

        [STAThread]
        static int Main(string[] args)
        {
            // Restricts outbound HTTPS in this process to TLS 1.2 before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The asset stays embedded, but only the current architecture is extracted and loaded.
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.Resolve;
            // Run is kept out of line so the types it references, including WebView2 ones, are
            // resolved only after the handler above is attached.
            return Run(args);
        }

        // برنامج تثبيت الجاهز صار صغيراً؛ WebView2Loader يُسحب عند فتح /app فقط.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            // Only the first argument selects the command, case-insensitively; with no arguments
            // cmd is "" and control reaches the setup form.
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // ServiceBase.Run blocks until the service stops and skips the UI setup and admin
            // check below.
            if (cmd == "/service") { ServiceBase.Run(new AgentService()); return 0; }
            // Hidden preview hook: decode a RAW receipt file without printing.
            if (cmd == "/parse" && args.Length >= 3)
            {
                byte[] raw = File.ReadAllBytes(args[1]);
                string text = Receipts.ReadText(raw);
                string number = Receipts.FindNumber(text);
                File.WriteAllText(args[2], text + "\nNUMBER=" + (number ?? "-") + "\n", new System.Text.UTF8Encoding(false));
                // Exit code 1 means no receipt number was found; the output is UTF-8 without a
                // BOM.
                return number == null ? 1 : 0;
            }

            // These must run before any window is created, hence before the /app branches.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // /app needs no elevation and uses the saved server address.
            if (cmd == "/app") return AppWindow.Start(Settings.Server(), null);
            // Hidden offline UI hook for preview only.
            if (cmd == "/app-test" && args.Length >= 3) return AppWindow.Start(args[1].TrimEnd('/'), args[2]);

            // Everything below needs administrator rights; a non-admin instance relaunches itself
            // elevated and exits.
            if (!IsAdmin()) return RunAsAdmin(args);

            if (cmd == "/uninstall")
            {
                if (Ui.Ask("إزالة جاهز من هذا الكمبيوتر؟"))
                {
                    Installer.Uninstall();
                    Ui.Message("تمت إزالة جاهز.", false);
                }
                return 0;
            }

            // "/server=" is 8 characters, so "/server=abc/" gives "abc"; if several are given, the
            // last one wins.
            string server = DefaultServer;
            foreach (string a in args)
                if (a.StartsWith("/server=", StringComparison.OrdinalIgnoreCase))
                    server = a.Substring(8).TrimEnd('/');

            Application.Run(new SetupForm(server));
            return 0;
        }

        static bool IsAdmin()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        static int RunAsAdmin(string[] args)
        {
            // Each argument is wrapped in quotes so values with spaces survive; ["/server=a b"]
            // becomes "\"/server=a b\"".
            string argv = string.Join(" ", args.Select(a => "\"" + a + "\""));
            try
            {
                var p = new ProcessStartInfo(Application.ExecutablePath, argv);
                p.UseShellExecute = true;
                p.Verb = "runas";
                Process.Start(p);
            }
            catch { }   // رفض الصلاحية يعني لا تثبيت
            // Returns 0 whether or not the elevated copy starts; that copy does the actual work.
            return 0;
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// Right alignment and right-to-left reading for the Arabic texts.
        /// </summary>
        const System.Windows.Forms.MessageBoxOptions Rtl =
            System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading;
        public static void Message(string text, bool error)
        {
            MessageBox.Show(text, "جاهز", MessageBoxButtons.OK,
                error ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, Rtl);
        }
        public static bool Ask(string text)
        {
            // No is the default button, so pressing Enter does not confirm.
            return MessageBox.Show(text, "جاهز", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, Rtl) == DialogResult.Yes;
        }
    }

    internal static class Embedded
    {
        // WebView2 managed code is ordinary .NET; only the native loader is per-architecture.
        public static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name;
            // Returning null leaves every other assembly to normal resolution.
            if (!name.StartsWith("Microsoft.Web.WebView2", StringComparison.Ordinal)) return null;
            byte[] b = Bytes(name + ".dll");
            return b == null ? null : Assembly.Load(b);
        }
        public static byte[] Bytes(string resource)
        {
            // The resource name must match exactly; a missing resource returns null.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }
        public static string LoaderFolder()
        {
            // ARM64 is taken from PROCESSOR_ARCHITECTURE; otherwise the process pointer width
            // picks x64 or x86.
            string arch = string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64",
                StringComparison.OrdinalIgnoreCase) ? "arm64" : Environment.Is64BitProcess ? "x64" : "x86";
            string dir = Path.Combine(App.UserDir, "bin-" + App.Version);
            string file = Path.Combine(dir, "WebView2Loader.dll");
            // Extracted once per user and version; an existing file is reused as is.
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, Bytes("WebView2Loader-" + arch + ".dll"));
            }
            return dir;
        }
    }
}
