/*
 * Gathers kernel32 imports for loading a DLL and finding its exports at run time, plus string and
 * TCP client extension helpers.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System;
using System.Xml.Serialization;

namespace Servico
{
    static internal class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public extern static IntPtr LoadLibrary(String dllToLoad);
        [DllImport("kernel32.dll")]
        public extern static IntPtr GetProcAddress(IntPtr hModule, String procedureName);
        [DllImport("kernel32.dll")]
        public extern static bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Whitespace-only text gives null, while other text is returned untrimmed: "  " gives
        /// null, "ab " gives "ab ". A null argument throws from Trim.
        /// </summary>
        public static String VazioToNull(this String pString)
        {
            if (pString.Trim() == "")
                return null;
            else
                return pString;
        }

        public static bool IsConnected(this TcpClient pTcpClient)
        {

            // Poll also reports readable when the peer has closed, so the Peek check below tells
            // the two apart.
            bool blnConn = pTcpClient.Client.Poll(0, SelectMode.SelectRead);
            if (blnConn == true)
            {
                Byte[] bytes = new byte[1];
                // A zero-byte Peek means the peer closed. Peek leaves any pending data unconsumed.
                if (pTcpClient.Client.Receive(bytes, SocketFlags.Peek) == 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
