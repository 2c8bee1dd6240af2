using System.Linq;

namespace SATLib
{
    /// <summary>
    /// ESC/POS sequences of the access key barcode and of the QR code, one char a byte: text for
    /// ComandoTX, and the bytes EscPos sends.
    /// </summary>
    internal static class CodigosEscPos
    {
        /// <summary>
        /// CODE128 in code set C: one symbol value (00 to 99) for each pair of digits.
        /// </summary>
        public static string CodBarras128C(string pChave)
        {
            int pares = pChave.Length / 2;
            string codigo = new string(Enumerable.Range(0, pares).Select(i => (char)int.Parse(pChave.Substring(i * 2, 2))).ToArray());
            return "\u001D" + "h" + "\u0051" + "\u001D" + "w" + "\u0002" + "\u001D" + "k" + "\u0049" + (char)(pares + 2) + "{C" + codigo + "\r\n";
        }

        /// <summary>
        /// GS ( k functions: module size pModulo, error correction level M, store the data, print.
        /// </summary>
        public static string QrCode(string pTexto, int pModulo)
        {
            int tamanho = pTexto.Length + 3;
            return "\u001D(k\u0003\u00001C" + (char)pModulo + "\u001D(k\u0003\u00001E1" + "\u001D(k" + (char)(tamanho % 256) + (char)(tamanho / 256) + "1P0" + pTexto + "\u001D(k\u0003\u00001Q0" + "\r\n";
        }
    }

    public partial class Epson
    {
        /// <summary>
        /// Prints the access key as a barcode, through ComandoTX like the monta* methods.
        /// </summary>
        public void imprimeCodBarrasChaveCFe(string pChave)
        {
            this.ComandoTX(CodigosEscPos.CodBarras128C(pChave));
        }

        public void imprimeQrCodeCFe(string pTexto)
        {
            this.ComandoTX(CodigosEscPos.QrCode(pTexto, 4));
        }
    }

    public partial class Elgin
    {
        /// <summary>
        /// Prints the access key as a barcode, through ComandoTX like the monta* methods.
        /// </summary>
        public void imprimeCodBarrasChaveCFe(string pChave)
        {
            this.ComandoTX(CodigosEscPos.CodBarras128C(pChave));
        }

        public void imprimeQrCodeCFe(string pTexto)
        {
            this.ComandoTX(CodigosEscPos.QrCode(pTexto, 4));
        }
    }
}
