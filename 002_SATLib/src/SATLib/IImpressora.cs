/*
 * Sets the contract a printer implementation fills: port and speed settings, column counts for
 * normal and condensed text, a return code in iRetorno, and printing of text, files, sales and
 * cancellations.
 */
namespace SATLib
{
    internal interface IImpressora
    {
        int iRetorno { get; set; }

        int NumColunasNormal { get; set; }

        int NumColunasCondensado { get; set; }

        string Porta { get; set; }

        string Velocidade { get; set; }

        void imprimeTexto(string pTexto);

        void imprimeTextoArquivo(string pPathArquivo);

        void imprimeCFe(CFe pCFe);

        void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda);

        void limpaRetorno();

        void imprimeCFePorPathXML(string pPath);
    }
}
