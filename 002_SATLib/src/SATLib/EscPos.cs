using System.IO.Ports;
using System.Linq;
using System.Text;

namespace SATLib
{
    /// <summary>
    /// ESC/POS printer on a serial port. Text goes out in code page 860, the table that ESC t 3
    /// selects. With AutoPortControl on, every call opens the port and closes it again; with it
    /// off, the caller opens and closes the port around a run of calls.
    /// </summary>
    public class EscPos
    {
        private readonly SerialPort _Porta;
        private readonly Encoding _Codificacao = Encoding.GetEncoding(860);

        public bool AutoPortControl { get; set; }

        public EscPos(string pPorta, int pVelocidade)
        {
            _Porta = new SerialPort(pPorta, pVelocidade, Parity.None, 8, StopBits.One);
            AutoPortControl = true;
        }

        public void PortOpen()
        {
            ControlaPorta(PortControl.ToOpen);
        }

        public void PortClose()
        {
            ControlaPorta(PortControl.ToClose);
        }

        private void ControlaPorta(PortControl pControle)
        {
            if (pControle == PortControl.ToOpen && !_Porta.IsOpen)
                _Porta.Open();
            else if (pControle == PortControl.ToClose && _Porta.IsOpen)
                _Porta.Close();
        }

        private void Envia(byte[] pBytes)
        {
            if (AutoPortControl) PortOpen();
            _Porta.Write(pBytes, 0, pBytes.Length);
            if (AutoPortControl) PortClose();
        }

        public void PrintLine(string pTexto)
        {
            Envia(_Codificacao.GetBytes(pTexto + "\n"));
        }

        public void SendCommand(int[] pComando)
        {
            Envia(pComando.Select(x => (byte)x).ToArray());
        }

        /// <summary>
        /// CODE128 in code set C: the digits go in pairs, one symbol value (00 to 99) each; an odd
        /// last digit is dropped.
        /// </summary>
        public void PrintBarCode128C(string pCodigo)
        {
            SendCommand(CodigosEscPos.CodBarras128C(pCodigo).Select(c => (int)c).ToArray());
        }

        /// <summary>
        /// QR code of module size pTamanho.
        /// </summary>
        public void PrintQrCode(string pTexto, int pTamanho)
        {
            SendCommand(CodigosEscPos.QrCode(pTexto.Trim(), pTamanho).Select(c => (int)c).ToArray());
        }
    }
}
