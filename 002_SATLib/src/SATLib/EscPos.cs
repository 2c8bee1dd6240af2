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
            int pares = pCodigo.Length / 2;
            var comando = new int[] { 29, 104, 81, 29, 119, 2, 29, 72, 0, 29, 107, 73, pares + 2, 123, 67 }.ToList();
            for (int i = 0; i < pares; i++)
                comando.Add(int.Parse(pCodigo.Substring(i * 2, 2)));
            comando.Add(10);
            SendCommand(comando.ToArray());
        }

        /// <summary>
        /// QR code through GS ( k: module size pTamanho, error correction level M, store, print.
        /// </summary>
        public void PrintQrCode(string pTexto, int pTamanho)
        {
            byte[] dados = _Codificacao.GetBytes(pTexto.Trim());
            int tamanho = dados.Length + 3;
            var comando = new int[] { 29, 40, 107, 3, 0, 49, 67, pTamanho, 29, 40, 107, 3, 0, 49, 69, 49, 29, 40, 107, tamanho % 256, tamanho / 256, 49, 80, 48 }.ToList();
            comando.AddRange(dados.Select(b => (int)b));
            comando.AddRange(new int[] { 29, 40, 107, 3, 0, 49, 81, 48, 10 });
            SendCommand(comando.ToArray());
        }
    }
}
