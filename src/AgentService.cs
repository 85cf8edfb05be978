using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace Seltano
{
    // خدمة SYSTEM: تقرأ أرقام الإيصالات المطبوعة من طابعة الإيصالات وترسلها إلى الخادم.
    internal class AgentService : ServiceBase
    {
        readonly ManualResetEvent stop = new ManualResetEvent(false);

        public AgentService() { ServiceName = App.ServiceName; }

        protected override void OnStart(string[] args) { new Thread(Run) { IsBackground = true }.Start(); }
        protected override void OnStop() { stop.Set(); }

        void Run()
        {
            do Round(); while (!stop.WaitOne(5000));
        }

        // receipts.json is written by the window; a job leaves the queue once its number is sent, or
        // when it has none. One that could not be sent stays for the next round.
        void Round()
        {
            try
            {
                Settings.ReceiptReader r = Settings.Receipts();
                if (r.Printer == "") return;
                UsePrinter(r.Printer);
                foreach (int job in Spooler.PrintedJobs(r.Printer))
                {
                    try
                    {
                        string number = Receipts.FindNumber(Receipts.ReadText(Spooler.ReadJob(r.Printer, job)));
                        if (number != null)
                            Api.Send(r.Server, "POST", "/api/receipts", r.Token, new Dictionary<string, object> { { "number", number } });
                        Spooler.DeleteJob(r.Printer, job);
                    }
                    catch (Exception ex) { Log.Write("receipt " + job + " not sent " + ex.Message); }
                }
            }
            catch (Exception ex) { Log.Write("receipts failed " + ex.Message); }
        }

        // printer.txt remembers the printer whose printed jobs are kept, so that the setting can be
        // cleared there when another printer is chosen, and by Installer.Uninstall.
        static void UsePrinter(string printer)
        {
            string file = Path.Combine(App.DataDir, "printer.txt");
            string before = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            Spooler.KeepPrintedJobs(printer, true);
            if (before == printer) return;
            if (before != "") { try { Spooler.KeepPrintedJobs(before, false); } catch { } }
            Directory.CreateDirectory(App.DataDir);
            File.WriteAllText(file, printer);
        }
    }
}
