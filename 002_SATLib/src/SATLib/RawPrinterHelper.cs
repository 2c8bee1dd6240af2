/*
 * Spools a byte array to a named Windows printer as a single RAW job through the winspool API.
 * SendBytesToPrinter copies the managed bytes into unmanaged memory, opens the printer, and starts
 * a document and then a page before it writes. It then ends the page, the document and the printer
 * handle in reverse order, and ends each one only if its matching start succeeded. Every job is
 * named "CFe-SAT".
 */
using System;
using System.Runtime.InteropServices;

namespace SATLib
{
    /// <summary>
    /// Sends bytes as one raw (RAW datatype) job to a printer of the Windows spooler.
    /// </summary>
    public class RawPrinterHelper
    {
        /// <summary>
        /// Mirrors the Win32 DOC_INFO_1 structure, so the three string fields must stay in this
        /// order and marshal as ANSI string pointers to match OpenPrinterA and StartDocPrinterA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// Left null by SendBytesToPrinter, so the spooler sends the job to the printer and not
            /// to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Returns true when every byte was written. A printer that cannot be opened, or a job
        /// that the spooler refuses, returns false.
        /// </summary>
        public static bool SendBytesToPrinter(string szPrinterName, byte[] pBytes)
        {
            IntPtr hPrinter;
            int dwWritten = 0;
            bool bSuccess = false;
            DOCINFOA di = new DOCINFOA();
            di.pDocName = "CFe-SAT";
            // The RAW datatype makes the spooler pass the bytes through unchanged, so printer
            // command sequences in them reach the device as written.
            di.pDataType = "RAW";

            // WritePrinter takes a pointer, so the bytes are copied into unmanaged memory first;
            // the finally block frees that memory whichever path the printer calls take.
            IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(pBytes.Length);
            Marshal.Copy(pBytes, 0, pUnmanagedBytes, pBytes.Length);
            try
            {
                if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
                {
                    // Level 1 tells StartDocPrinter that di is a DOC_INFO_1.
                    if (StartDocPrinter(hPrinter, 1, di))
                    {
                        if (StartPagePrinter(hPrinter))
                        {
                            // A write that returns true but reports fewer bytes than were sent
                            // still counts as failure: sending 300 bytes with dwWritten at 200
                            // gives false.
                            bSuccess = WritePrinter(hPrinter, pUnmanagedBytes, pBytes.Length, out dwWritten) && dwWritten == pBytes.Length;
                            EndPagePrinter(hPrinter);
                        }
                        EndDocPrinter(hPrinter);
                    }
                    ClosePrinter(hPrinter);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
            }
            return bSuccess;
        }
    }
}
