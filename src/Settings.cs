/*
 * Keeps settings as small JSON files of string pairs in the shared machine-wide folder, so the
 * SYSTEM service and every user read the same values. Server finds the server address, Receipts
 * and SaveReceipts keep the printer, server and encrypted token, and OpenSharedDir opens that
 * folder to the local Users group. Secret encrypts the token so it can sit in those files.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Seltano
{
    /// <summary>
    /// LocalMachine scope lets any account on this PC decrypt, which the SYSTEM service needs for a
    /// token saved by a user; Base64 lets the ciphertext sit in a JSON string.
    /// </summary>
    internal static class Secret
    {
        public static string Protect(string s)
        {
            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(s), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }
        public static string Unprotect(string s)
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(s), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }
    }

    internal static class Settings
    {
        /// <summary>
        /// A missing or unreadable file or invalid JSON all return null, which callers treat as no
        /// settings.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> Read(string file)
        {
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                return ser.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                    File.ReadAllText(Path.Combine(App.SharedDir, file)));
            }
            catch { return null; }
        }
        /// <summary>
        /// Unlike Read, failures here propagate, and the whole file is replaced.
        /// </summary>
        static void Write(string file, System.Collections.Generic.Dictionary<string, string> d)
        {
            Directory.CreateDirectory(App.SharedDir);
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            File.WriteAllText(Path.Combine(App.SharedDir, file), ser.Serialize(d));
        }
        public static string Server()
        {
            // app.json wins over device.json; an empty value is skipped, so app.json {"server":""}
            // falls through to device.json, then to the default.
            foreach (string f in new[] { "app.json", "device.json" })
            {
                var d = Read(f);
                string s;
                if (d != null && d.TryGetValue("server", out s) && !string.IsNullOrEmpty(s)) return s;
            }
            return App.DefaultServer;
        }
        public static void SaveServer(string server)
        {
            // Overwrites app.json, dropping any other keys it held.
            Write("app.json", new System.Collections.Generic.Dictionary<string, string> { { "server", server } });
        }
        /// <summary>
        /// Fields start as empty strings, so callers never see null.
        /// </summary>
        public class ReceiptReader { public string Printer = ""; public string Server = ""; public string Token = ""; }
        public static ReceiptReader Receipts() {
            var d = Read("receipts.json"); var r = new ReceiptReader();
            if (d == null) return r;
            try {
                // A missing key or a token that fails to decrypt resets all three fields to empty,
                // so a partial file yields no values.
                r.Printer = d["printer"]; r.Server = d["server"];
                r.Token = d["token"].Length > 0 ? Secret.Unprotect(d["token"]) : "";
            } catch { r = new ReceiptReader(); }
            return r;
        }
        // This folder is intentionally machine-wide. Users may approve a specific terminal, but the
        // service and future users on the same PC should not be locked to the account that set it up.
        public static void SaveReceipts(string printer, string server, string token) {
            // Nulls are stored as "" so Receipts always finds all three keys; an empty token is
            // stored without encryption.
            Write("receipts.json", new System.Collections.Generic.Dictionary<string, string> {
                { "printer", printer ?? "" }, { "server", server ?? "" }, { "token", string.IsNullOrEmpty(token) ? "" : Secret.Protect(token) }
            });
        }
        public static void OpenSharedDir()
        {
            Directory.CreateDirectory(App.SharedDir);
            // The rule is added to the folder's existing ACL; the inheritance flags extend Modify
            // to files and subfolders created later.
            System.Security.AccessControl.DirectorySecurity ds = Directory.GetAccessControl(App.SharedDir);
            ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            Directory.SetAccessControl(App.SharedDir, ds);
        }
    }
}
