/*
 * Sends a string to a Windows printer through the winspool API as one RAW job. The steps are: open
 * the printer, start a document, write all the bytes as one page, end the document and close the
 * printer. The nested try/finally blocks pair each open or start that succeeded with its end or
 * close, so a failure at a later step still ends the job and releases the handle. Each failed step
 * is raised as a Win32Exception carrying the last Win32 error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace IxleLix
{
    /// <summary>
    /// Sends bytes to a printer through the Windows spooler as a RAW document, so that the
    /// printer receives them unchanged.
    /// </summary>
    public class RawPrinterHelper
    {
        /// <summary>
        /// Level-1 document info laid out as StartDocPrinterA reads it, with ANSI strings. It is a
        /// class, not a struct, so it is marshalled as a pointer to the structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDatatype;
        }

        /// <summary>
        /// The ANSI entry points match the ANSI DOC_INFO_1 layout. SetLastError lets
        /// Marshal.GetLastWin32Error read the code of a failed call.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DOC_INFO_1 docInfo);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] buffer, int count, out int written);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// The string goes out in the system ANSI code page, as Printer.popCode made it. Throws
        /// Win32Exception when the spooler refuses a step.
        /// </summary>
        public static void SendStringToPrinter(string printerName, string s)
        {
            // Encoding.Default replaces characters it cannot map with substitutes instead of
            // throwing.
            byte[] bytes = Encoding.Default.GetBytes(s);
            IntPtr printer;
            if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open printer " + printerName);
            }
            try
            {
                DOC_INFO_1 docInfo = new DOC_INFO_1 { pDocName = "IxleLix RAW Document", pDatatype = "RAW" };
                // StartDocPrinter returns the new job id, and zero means it failed.
                if (StartDocPrinter(printer, 1, docInfo) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot start a document on " + printerName);
                }
                try
                {
                    int written;
                    // The checks short-circuit, so a failed StartPagePrinter skips the write and a
                    // failed write skips EndPagePrinter. GetLastWin32Error therefore reports the
                    // step that failed.
                    if (!StartPagePrinter(printer) || !WritePrinter(printer, bytes, bytes.Length, out written) || !EndPagePrinter(printer))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot write to " + printerName);
                    }
                }
                finally
                {
                    // This runs even when the write throws, so the job is still closed. Its result
                    // is ignored, so the error from the write is the one reported.
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }
    }
}
