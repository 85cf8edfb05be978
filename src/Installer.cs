/*
 * Installs, updates and removes the program on this machine through one static class. Install
 * stops any running service and copies the running executable into the install folder. It then
 * locks the data folder, saves the server, writes shortcuts and the autostart entry, creates or
 * reconfigures the background service through sc.exe, and records the uninstall entry. The setup
 * window runs HasWebView2 and InstallWebView2 before Install. Uninstall undoes each step, guarding
 * each one so a failure does not stop the rest, and leaves a detached command to delete the
 * install folder after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Seltano {
    static class Installer {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Seltano";
        const string RunKey       = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string WebView2Client = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        static string ShortcutName    { get { return "جاهز.lnk"; } }
        static string DesktopShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName); } }
        static string StartShortcut   { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutName); } }

        // ---------------- service helpers ----------------

        static int Sc(string args) {
            // Runs sc.exe hidden with the given arguments and waits up to 20 seconds; callers here
            // do not look at the returned exit code.
            var p = Process.Start(new ProcessStartInfo("sc.exe", args) { CreateNoWindow = true, UseShellExecute = false });
            p.WaitForExit(20000);
            return p.ExitCode;
        }

        static bool ServiceExists() {
            // Only a service named exactly Seltano counts.
            return System.ServiceProcess.ServiceController.GetServices().Any(s => s.ServiceName == App.ServiceName);
        }

        /// <summary>
        /// The service and the installed executable must both be present; with either one alone,
        /// the setup window offers a fresh install.
        /// </summary>
        public static bool IsInstalled() { return ServiceExists() && File.Exists(App.InstallExe); }

        // Replace a locked binary. A running exe can't be deleted but it can be
        // renamed, so move it aside first (the running copy keeps working) and
        // the new file slides into the old name.
        public static void Replace(string source, string target) {
            // A copy left by an earlier rename is cleared first, so the rename below has a free
            // name to move to.
            string old = target + ".old";
            try { if (File.Exists(old)) File.Delete(old); } catch {}
            if (File.Exists(target)) {
                try { File.Delete(target); }
                catch { File.Move(target, old); }   // still running - rename it out of the way
            }
            // File.Copy does not overwrite, so it works only because the target name was emptied
            // above; if both the delete and the rename fail, the exception reaches the caller.
            File.Copy(source, target);
        }

        public static bool HasWebView2() {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                // For the local machine hive the WOW6432Node path is used; for the current user
                // that segment is removed, giving SOFTWARE\Microsoft\EdgeUpdate\Clients\{...}.
                using (var key = root.OpenSubKey(root == Registry.LocalMachine ? WebView2Client : WebView2Client.Replace(@"WOW6432Node\", ""))) {
                    string version = key == null ? null : key.GetValue("pv") as string;
                    if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return true;
                }
            }
            return false;
        }

        public static void InstallWebView2() {
            // A folder of its own that only administrators can write to, and the file
            // held open until the setup has run, so nothing else can swap it.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The random folder gets the admin-only rules from AdminOnly in the same call that
            // creates it, not afterwards.
            Directory.CreateDirectory(dir, AdminOnly());
            string setup = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
            try {
                // The whole installer is downloaded into memory before anything touches disk; a
                // network failure here surfaces as a WebException, which the setup window reports
                // separately.
                byte[] data = new WebClient().DownloadData("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

                FileStream hold;
                // CreateNew throws if a file already exists at this path, so no existing file is
                // ever written into.
                var write = new FileStream(setup, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                try {
                    write.Write(data, 0, data.Length);
                    write.Flush();
                    // The read handle opens before the write handle closes, so the file always has
                    // an open handle; its share mode still lets the setup program open it.
                    hold = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                } finally { write.Dispose(); }

                using (hold) {
                    var p = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true });
                    // Waits up to ten minutes (600000 ms); the caller judges success by checking
                    // HasWebView2 again, not by the exit code.
                    p.WaitForExit(600000);
                }
            } finally {
                // The folder and installer are removed whether setup succeeded or not; cleanup
                // errors are ignored.
                try { Directory.Delete(dir, true); } catch {}
            }
        }

        // ---------------- install ----------------

        public static void Install(string server) {
            // Free the files - a running binary can't be overwritten
            if (ServiceExists()) { Sc("stop " + App.ServiceName); System.Threading.Thread.Sleep(2000); }

            Directory.CreateDirectory(App.InstallDir);
            string self = Application.ExecutablePath;
            // When setup runs from the installed copy itself, no copy is needed; both paths are
            // normalised and compared ignoring case.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(App.InstallExe), StringComparison.OrdinalIgnoreCase))
                Replace(self, App.InstallExe);

            Directory.CreateDirectory(App.DataDir);
            LockDataDir();              // before the first log line is taken

            Settings.OpenSharedDir();
            Settings.SaveServer(server);

            Shortcut(DesktopShortcut);
            Shortcut(StartShortcut);

            // A value under the local machine Run key starts the program with /app at every user's
            // sign-in.
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKey))
                run.SetValue("Seltano", "\"" + App.InstallExe + "\" /app");
            // Every child process path must be quoted. Inside "sc create",
            // binPath= itself is quoted, so the inner quotes are escaped.
            string sc = "binPath= \"\\\"" + App.InstallExe + "\\\" /service\"";
            // Reconfiguring an existing service avoids a duplicate-name failure from sc create;
            // for an install path P the argument reads binPath= "\"P\" /service".
            if (ServiceExists()) Sc("config " + App.ServiceName + " " + sc + " start= auto");
            else                 Sc("create " + App.ServiceName + " " + sc + " start= auto DisplayName= \"Seltano\"");
            Sc("description " + App.ServiceName + " \"Seltano: keeps the program up to date and reads printed receipt numbers.\"");
            // The failure count resets after 86400 seconds (one day); the first two crashes
            // restart after 5 seconds, the third and later after 30 seconds.
            Sc("failure " + App.ServiceName + " reset= 86400 actions= restart/5000/restart/5000/restart/30000");
            // The service starts only after its path, description and recovery actions are set.
            Sc("start " + App.ServiceName);

            // UninstallString runs the installed copy with /uninstall, and NoModify and NoRepair
            // set to 1 leave only a remove action.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", "جاهز");
                k.SetValue("DisplayVersion", App.Version);
                k.SetValue("Publisher", "PritaTor");
                k.SetValue("DisplayIcon", App.InstallExe);
                k.SetValue("UninstallString", "\"" + App.InstallExe + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            Log.Write("installed " + App.Version);
        }

        // The window is not a child of anything - explorer.exe keeps it running
        // once we return. Starting the shortcut makes the now-installed program appear.
        public static void OpenWindow() {
            // Errors are swallowed; the shortcut's /app argument and working directory decide how
            // the program starts.
            try { Process.Start("explorer.exe", "\"" + DesktopShortcut + "\""); } catch {}
        }

        static void Shortcut(string path) {
            // The shortcut is saved under a plain ASCII name in the same folder, then moved onto
            // the final name, replacing any existing shortcut there.
            string tmp = Path.Combine(Path.GetDirectoryName(path), "Seltano.lnk");
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic s = shell.CreateShortcut(tmp);
            s.TargetPath       = App.InstallExe;
            s.Arguments        = "/app";
            s.WorkingDirectory = App.InstallDir;
            // Uses icon index 0 of the installed executable.
            s.IconLocation     = App.InstallExe + ",0";
            s.Description      = "Seltano";
            s.Save();
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // Inherited permissions stop here.
        static void LockDataDir() {
            // Runs right after the folder is created, so files added later inherit only the two
            // admin entries.
            Directory.SetAccessControl(App.DataDir, AdminOnly());
        }

        static System.Security.AccessControl.DirectorySecurity AdminOnly() {
            var sec = new System.Security.AccessControl.DirectorySecurity();
            // true blocks inheritance from the parent and false drops the inherited entries
            // instead of copying them, so the list holds just the two entries added below.
            sec.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid }) {
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            return sec;
        }

        // ---------------- uninstall ----------------

        public static void Uninstall() {
            // Stop the service first - it's what holds the files open
            if (ServiceExists()) { Sc("stop " + App.ServiceName); System.Threading.Thread.Sleep(2000); Sc("delete " + App.ServiceName); }
            // Kills every other process with the program's name, but never the one running this
            // uninstall.
            foreach (Process p in Process.GetProcessesByName("Seltano")) {
                if (p.Id != Process.GetCurrentProcess().Id) { try { p.Kill(); } catch {} }
            }

            // every printer the program may have used, named or not
            var printers = new HashSet<string>();
            // Printer names come from the saved receipt settings and from printer.txt in the data
            // folder; the set drops a name both sources give, and each read is guarded so a
            // missing source is skipped.
            try { printers.Add(Settings.Receipts().Printer); } catch {}
            try { printers.Add(File.ReadAllText(Path.Combine(App.DataDir, "printer.txt")).Trim()); } catch {}
            // This must run before the data folder is deleted below, since printer.txt lives
            // there; null or empty names are skipped.
            foreach (string printer in printers.Where(p => !string.IsNullOrEmpty(p))) {
                try { Spooler.KeepPrintedJobs(printer, false); } catch {}
            }

            try { File.Delete(DesktopShortcut); } catch {}
            try { File.Delete(StartShortcut); } catch {}
            // The key is opened writable; a missing key or value is tolerated.
            try { using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue("Seltano", false); } catch {}
            try { Registry.LocalMachine.DeleteSubKey(UninstallKey, false); } catch {}
            // Errors such as files still locked are ignored, leaving those folders behind.
            try { Directory.Delete(App.DataDir, true); } catch {}
            // The install folder is left to the command below, where ping -n 3 waits about two
            // seconds so this process can exit before rmdir runs.
            try { Directory.Delete(App.SharedDir, true); } catch {}

            // The exe can't delete itself while it's running - a detached cmd does it
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + App.InstallDir + "\"") { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
