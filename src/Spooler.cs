/*
 * Wraps the Windows print spooler API so the agent can find, read and remove receipt print jobs.
 * KeepPrintedJobs sets the printer attribute that makes Windows keep jobs after they print.
 * PrintedJobs then lists the finished RAW jobs, ReadJob reads one job's spooled bytes, and
 * DeleteJob removes it. Each of these opens its own printer handle and closes it in a finally
 * block. A failed checked call surfaces as a Win32Exception carrying the last Win32 error, which
 * SetLastError on the imports makes available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Seltano
{
    // مخزن الطباعة في Windows: الإيصالات المطبوعة تبقى في قائمة الطابعة حتى تُقرأ أرقامها.
    internal static class Spooler
    {
        /// <summary>
        /// PRINTER_ALL_ACCESS is the access needed to change printer settings and to delete jobs;
        /// reading jobs is done without it.
        /// </summary>
        const int PRINTER_ALL_ACCESS = 0x000F000C, KEEPPRINTEDJOBS = 0x100, JOB_STATUS_PRINTED = 0x80, JOB_CONTROL_DELETE = 5;

        /// <summary>
        /// A class rather than a struct, so that null can be passed for no defaults, as Open does
        /// when access is 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class Defaults { public IntPtr Datatype, DevMode; public int Access; }

        /// <summary>
        /// The field order and types must match the native JOB_INFO_1 exactly, because PrintedJobs
        /// steps through the returned array by Marshal.SizeOf of this struct; Submitted holds the
        /// eight WORDs of a SYSTEMTIME.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JobInfo1
        {
            public int JobId;
            public string Printer, Machine, User, Document, Datatype, StatusText;
            public int Status, Priority, Position, TotalPages, PagesPrinted;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public short[] Submitted;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr printer, Defaults defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetPrinter(IntPtr printer, int level, IntPtr buffer, int command);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumJobs(IntPtr printer, int first, int count, int level, IntPtr buffer, int size, out int needed, out int returned);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ReadPrinter(IntPtr printer, byte[] buffer, int size, out int read);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetJob(IntPtr printer, int job, int level, IntPtr info, int command);

        static IntPtr Open(string name, int access)
        {
            IntPtr h;
            // With access 0 no PRINTER_DEFAULTS is passed and the handle gets the printer's
            // default access.
            if (!OpenPrinter(name, out h, access == 0 ? null : new Defaults { Access = access })) throw new Win32Exception();
            return h;
        }

        static void Check(bool ok) { if (!ok) throw new Win32Exception(); }

        // PRINTER_ATTRIBUTE_KEEPPRINTEDJOBS: Windows keeps the printed jobs so that their text can be read.
        public static void KeepPrintedJobs(string printer, bool keep)
        {
            IntPtr h = Open(printer, PRINTER_ALL_ACCESS), info = IntPtr.Zero;
            try
            {
                int needed;
                // This call passes no buffer and only reports the size needed; its failure is
                // expected here and is therefore not checked.
                GetPrinter(h, 2, IntPtr.Zero, 0, out needed);
                info = Marshal.AllocHGlobal(needed);
                Check(GetPrinter(h, 2, info, needed, out needed));
                // The offset is 104 bytes in a 64-bit process and 52 in a 32-bit one.
                int at = 13 * IntPtr.Size;      // PRINTER_INFO_2.Attributes, after its 13 pointers
                int before = Marshal.ReadInt32(info, at);
                int after = keep ? before | KEEPPRINTEDJOBS : before & ~KEEPPRINTEDJOBS;
                // When the bit already has the wanted value, SetPrinter is skipped; the finally
                // block still frees the buffer and closes the handle.
                if (after == before) return;
                Marshal.WriteInt32(info, at, after);
                // A null pSecurityDescriptor (the thirteenth pointer) tells SetPrinter to leave
                // the printer's security unchanged instead of writing the copy back.
                Marshal.WriteIntPtr(info, 12 * IntPtr.Size, IntPtr.Zero);   // the security descriptor stays as it is
                Check(SetPrinter(h, 2, info, 0));
            }
            finally { Marshal.FreeHGlobal(info); ClosePrinter(h); }
        }

        // The printer's printed RAW jobs, oldest first.
        public static List<int> PrintedJobs(string printer)
        {
            var jobs = new List<int>();
            IntPtr h = Open(printer, 0), info = IntPtr.Zero;
            try
            {
                int needed, count;
                // This is a size query for up to 1000 jobs from position 0; needed stays 0 on an
                // empty queue, which returns the empty list before anything is allocated.
                EnumJobs(h, 0, 1000, 1, IntPtr.Zero, 0, out needed, out count);
                if (needed == 0) return jobs;
                info = Marshal.AllocHGlobal(needed);
                Check(EnumJobs(h, 0, 1000, 1, info, needed, out needed, out count));
                int size = Marshal.SizeOf(typeof(JobInfo1));
                for (int i = 0; i < count; i++)
                {
                    var job = (JobInfo1)Marshal.PtrToStructure(info + i * size, typeof(JobInfo1));
                    // Both conditions must hold: the printed status bit, and a datatype beginning
                    // with RAW, so that variants such as "RAW [FF appended]" also count; jobs in
                    // other datatypes are never listed.
                    if ((job.Status & JOB_STATUS_PRINTED) != 0 && (job.Datatype ?? "").StartsWith("RAW")) jobs.Add(job.JobId);
                }
            }
            finally { Marshal.FreeHGlobal(info); ClosePrinter(h); }
            return jobs;
        }

        public static byte[] ReadJob(string printer, int job)
        {
            // Opening "name,Job id" gives a handle to that single spooled job, and ReadPrinter on
            // it returns the job's stored data.
            IntPtr h = Open(printer + ",Job " + job, 0);
            try
            {
                var all = new MemoryStream();
                var buffer = new byte[65536];
                // The loop reads 64 KiB chunks until ReadPrinter fails or returns 0 bytes; a
                // failure ends the loop without an error, so a partly read job just yields fewer
                // bytes.
                int read;
                while (ReadPrinter(h, buffer, buffer.Length, out read) && read > 0) all.Write(buffer, 0, read);
                return all.ToArray();
            }
            finally { ClosePrinter(h); }
        }

        public static void DeleteJob(string printer, int job)
        {
            IntPtr h = Open(printer, PRINTER_ALL_ACCESS);
            // Level 0 with no info buffer applies only the delete command; this needs the full
            // access requested just above.
            try { Check(SetJob(h, job, 0, IntPtr.Zero, JOB_CONTROL_DELETE)); }
            finally { ClosePrinter(h); }
        }
    }
}
