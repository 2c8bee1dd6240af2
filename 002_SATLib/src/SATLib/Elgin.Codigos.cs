using System.Linq;

namespace SATLib
{
    public partial class Elgin
    {
        /// <summary>
        /// Prints the access key as CODE128 in code set C (digit pairs), through ComandoTX like
        /// the monta* methods.
        /// </summary>
        public void imprimeCodBarrasChaveCFe(string pChave)
        {
            int pares = pChave.Length / 2;
            string codigo = new string(Enumerable.Range(0, pares).Select(i => (char)int.Parse(pChave.Substring(i * 2, 2))).ToArray());
            this.ComandoTX("\u001D" + "h" + "\u0051" + "\u001D" + "w" + "\u0002" + "\u001D" + "k" + "\u0049" + (char)(pares + 2) + "{C" + codigo + "\r\n");
        }

        /// <summary>
        /// Prints pTexto as a QR code through the GS ( k functions: module size, error correction,
        /// store the data, print.
        /// </summary>
        public void imprimeQrCodeCFe(string pTexto)
        {
            int tamanho = pTexto.Length + 3;
            this.ComandoTX("\u001D(k\u0003\u00001C\u0004" + "\u001D(k\u0003\u00001E1" + "\u001D(k" + (char)(tamanho % 256) + (char)(tamanho / 256) + "1P0" + pTexto + "\u001D(k\u0003\u00001Q0" + "\r\n");
        }
    }
}
