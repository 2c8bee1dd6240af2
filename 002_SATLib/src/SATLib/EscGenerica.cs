/*
 * Prints receipts and plain text on an ESC/POS printer through one EscPos instance that every
 * method shares. Each public print method opens the port, sends command byte arrays and text lines
 * in a fixed order, cuts the paper and closes the port; on failure the port is closed and the
 * exception is rethrown. imprimeCFe lays out a sale from a deserialized CFe: header, items,
 * totals, payments, notes, then a footer with barcode and QR code. imprimeCFeCanc prints a
 * cancellation, taking the cancelled sale's key and timestamp from that sale's QR payload.
 * Right-aligned lines are padded to NumColunasCondensado, and separators use NumColunasNormal.
 */
using System;
using System.Linq;
using System.Collections;
using System.Xml.Serialization;
using System.IO;
using System.Timers;
using System.Threading;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SATLib
{
   /// <summary>
   /// Printer implementation of IImpressora. Each print call opens and closes the port itself, so
   /// calls on one instance must not overlap.
   /// </summary>
   public class EscGenerica : IImpressora
    {
        /// <summary>
        /// Only channel to the device; all print methods use it, and it is created once in the
        /// constructor.
        /// </summary>
        private EscPos Esc;
        public int iRetorno { get; set; }
        /// <summary>
        /// Width used by Linha() for separator lines, 48 by default.
        /// </summary>
        public int NumColunasNormal { get; set; }
        /// <summary>
        /// Width used to pad and right-align lines printed between the {27,33,1} and {27,33,0}
        /// commands, 64 by default.
        /// </summary>
        public int NumColunasCondensado { get; set; }
        public string Porta { get; set; }
        public string Velocidade { get; set; }
        /// <summary>
        /// Convert.ToInt32 throws FormatException if pVelocidade is not an integer string, so a bad
        /// speed fails at construction.
        /// </summary>
        public EscGenerica(string pPorta, string pVelocidade)
        {
            NumColunasNormal = 48;
            NumColunasCondensado = 64;
            Esc = new EscPos(pPorta, Convert.ToInt32(pVelocidade));
        }
        /// <summary>
        /// Same as the other constructor, but the caller sets both column widths; they must match
        /// the printer, or padded lines will not line up.
        /// </summary>
        public EscGenerica(string pPorta, string pVelocidade, int pColunasNormal, int pColunasCondensado)
        {
            NumColunasNormal = pColunasNormal;
            NumColunasCondensado = pColunasCondensado;
            Esc = new EscPos(pPorta, Convert.ToInt32(pVelocidade));
        }
        /// <summary>
        /// Imprime o texto de pTexto e ja executa o corta papel
        /// </summary>
        public void imprimeTexto(string pTexto)
        {
            limpaRetorno();
            Esc.AutoPortControl = false;
            // The port is opened explicitly, and the finally below closes it even if printing
            // throws.
            Esc.PortOpen();
            try
            {
                Esc.PrintLine(pTexto);
                // Paper cut, as the summary above says; it is sent after the text so the cut falls
                // below it.
                Esc.SendCommand(new int[] { 0x1D, 0x56, 66, 5 });
            }
            finally
            {
                Esc.PortClose();
            }
        }
        public void imprimeTextoArquivo(string pPathArquivo)
        {
            // The whole file is read into memory before the port opens, so a missing or unreadable
            // file fails before the printer is touched.
            string sLine = null;
            ArrayList lista = new ArrayList();
            try
            {
                using (StreamReader sr = System.IO.File.OpenText(pPathArquivo))
                {
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        lista.Add(sLine);
                    }
                }
                limpaRetorno();
                Esc.AutoPortControl = false;
                Esc.PortOpen();
                for (int i = 0; i < lista.Count; i++)
                {
                    Esc.PrintLine(lista[i].ToString());
                }
                //Corta papel
                Esc.SendCommand(new int[] { 0x1D, 0x56, 66, 5 });
                Esc.PortClose();

            }
            catch (Exception e)
            {
                // Closes the port, logs the error and rethrows it, so the caller still sees the
                // failure.
                Esc.PortClose();
                // Log prefix is kept as written; the message text comes from the caught exception.
                Log("traduzTxtImpressao -> Erro: " + e.Message.ToString());
                throw e;
            }

        }
        public void imprimeCFe(CFe pCFe)
        {
            string sTag = "";
            // Caller's culture is captured before the try, so the finally can restore it whatever
            // happens inside.
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {

                Esc.AutoPortControl = false;
                // The port stays open for the whole receipt; the normal path closes it after the
                // cut, and the catch closes it on any exception.
                Esc.PortOpen();
                // This setup command block is sent once, right after opening and before any text,
                // so every line that follows prints under these settings.
                Esc.SendCommand(new int[] { 27, 64 });
                Esc.SendCommand(new int[] { 27, 61, 1 });
                Esc.SendCommand(new int[] { 27, 77, 0 });
                Esc.SendCommand(new int[] { 27, 116, 3 });
                Esc.SendCommand(new int[] { 27, 82, 12 });
                Esc.SendCommand(new int[] { 27, 51, 40 });
                Esc.SendCommand(new int[] { 27, 97, 1 });

                Log("Inicio do cabeçalho do CF-e");
                Log("Nome do estabelecimento");
                Esc.SendCommand(new int[] { 27, 97, 1 });
                if (pCFe.infCFe.emit.xFant != null)
                    Esc.PrintLine(pCFe.infCFe.emit.xFant);
                Esc.PrintLine(pCFe.infCFe.emit.xNome);
                // String concatenation turns null parts into empty text, so a missing complement
                // just leaves a trailing space.
                sTag = sTag + pCFe.infCFe.emit.enderEmit.xLgr + " " + pCFe.infCFe.emit.enderEmit.nro + " " + pCFe.infCFe.emit.enderEmit.xCpl;
                Esc.PrintLine(sTag);
                sTag = "";
                sTag = sTag + pCFe.infCFe.emit.enderEmit.xBairro + " " + pCFe.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFe.infCFe.ide.cUF.Trim());
                Esc.PrintLine(sTag);
                sTag = "";
                Log("Endereço");
                Esc.PrintLine(sTag);
                sTag = "";
                // Convert.ToInt64 drops leading zeros, and the zero placeholders restore them:
                // 11222333000144 becomes "11.222.333/0001-44". A non-numeric CNPJ throws
                // FormatException.
                sTag = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFe.infCFe.emit.CNPJ));
                if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IE))
                    sTag = sTag + " IE " + string.Format("{0:000\\.000\\.000\\.000}", Convert.ToInt64(pCFe.infCFe.emit.IE.Trim()));
                if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IM))
                    sTag = sTag + " IM " + pCFe.infCFe.emit.IM.Trim();
                Log("CNJP, IE e IM do estabelecimento");
                Esc.PrintLine(sTag);
                Esc.SendCommand(new int[] { 27, 97, 0 });
                // Closes the header with a dash rule NumColunasNormal wide.
                Esc.PrintLine(Linha());

                Log("Final do cabeçalho do CF-e");

                Log("Inicio do corpo do CFe");
                // Convert.ToDecimal and "{0:n}" below parse and format using the thread culture.
                // The en-US culture makes values like "5.00" parse with a dot as the decimal
                // separator. The caller's culture is restored when the receipt is done.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);

                Esc.SendCommand(new int[] { 27, 97, 1 });
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("Extrato No. " + pCFe.infCFe.ide.nCFe);
                Esc.PrintLine("CUPOM FISCAL ELETRÔNICO - SAT");
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.SendCommand(new int[] { 27, 97, 0 });
                Esc.PrintLine(Linha());
                Log("CPF/CNPJ CONSUMIDOR");
                // CPF and CNPJ are checked separately, so each one present prints its own line and
                // separator.
                if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CPF))
                {
                    Esc.PrintLine("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", Convert.ToInt64(pCFe.infCFe.dest.CPF)));
                    Esc.PrintLine(Linha());
                }

                if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CNPJ))
                {
                    Esc.PrintLine("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFe.infCFe.dest.CNPJ)));
                    Esc.PrintLine(Linha());
                }

                Esc.SendCommand(new int[] { 27, 33, 1 });
                // Column header is padded on the right to the full condensed width.
                Esc.PrintLine("#   COD   DESC   QTD   UN   VL UN R$   (VL TR R$)*   VL ITEM R$".PadRight(NumColunasCondensado, ' '));
                Esc.SendCommand(new int[] { 27, 33, 0 });
                Esc.PrintLine(Linha());
                Log("Itens do CF-e");
                // One condensed line per item, followed by optional lines for discount, surcharge
                // and apportioned subtotal adjustments.
                foreach (det item in pCFe.infCFe.det)
                {
                    sTag = "";
                    sTag = sTag + item.nItem + " ";
                    sTag = sTag + item.prod.cProd + " ";
                    sTag = sTag + item.prod.xProd + " ";
                    sTag = sTag + item.prod.qCom + " ";
                    sTag = sTag + item.prod.uCom + " X ";
                    sTag = sTag + item.prod.vUnCom;
                    sTag = sTag + "(" + item.imposto.vItem12741 + ")";

                    string sTagValor = "";
                    sTagValor = sTagValor + item.prod.vProd;
                    Esc.SendCommand(new int[] { 27, 33, 1 });
                    // If the text and value fit, spaces fill the gap so the value ends at the last
                    // column. Example: width 64, sTag 40 chars, value "10.00" (5) gives 19 spaces.
                    // If they don't fit, the value is appended with no gap.
                    if (sTag.Length + sTagValor.Length <= NumColunasCondensado)
                    {
                        Esc.PrintLine(sTag + new string(' ', NumColunasCondensado - (sTag.Length + sTagValor.Length)) + sTagValor);
                    }
                    else
                        Esc.PrintLine(sTag + sTagValor);

                    // The empty check must come first: Convert.ToDecimal throws FormatException on
                    // "". Zero or negative values print nothing.
                    if (!String.IsNullOrEmpty(item.prod.vDesc))
                        if (Convert.ToDecimal(item.prod.vDesc) > 0)
                            Esc.PrintLine("desconto sobre item" + new string(' ', NumColunasCondensado - 1 - ("desconto sobre item".Length + item.prod.vDesc.Length)) + "-" + item.prod.vDesc);
                    if (!String.IsNullOrEmpty(item.prod.vOutro))
                        if (Convert.ToDecimal(item.prod.vOutro) > 0)
                            Esc.PrintLine("acrescimo sobre item" + new string(' ', NumColunasCondensado - 1 - ("acrescimo sobre item".Length + item.prod.vOutro.Length)) + "+" + item.prod.vOutro);

                    if (!String.IsNullOrEmpty(item.prod.vRatDesc))
                        if (Convert.ToDecimal(item.prod.vRatDesc) > 0)
                            Esc.PrintLine("rateio de desconto sobre subtotal" + new string(' ', NumColunasCondensado - 1 - ("rateio de desconto sobre subtotal".Length + item.prod.vRatDesc.Length)) + "-" + item.prod.vRatDesc);
                    if (!String.IsNullOrEmpty(item.prod.vRatAcr))
                        if (Convert.ToDecimal(item.prod.vRatAcr) > 0)
                            Esc.PrintLine("rateio de acrescimo sobre subtotal" + new string(' ', NumColunasCondensado - 1 - ("rateio de acrescimo sobre subtotal".Length + item.prod.vRatAcr.Length)) + "+" + item.prod.vRatAcr);
                    // Turns the condensed mode back off at the end of each item, so every item
                    // starts from the same state.
                    Esc.SendCommand(new int[] { 27, 33, 0 });
                }
                Esc.PrintLine(Linha());
                Log("Totalização do CF-e");
                Esc.SendCommand(new int[] { 27, 33, 1 });
                // Gross item total, right-aligned the same way as item values.
                Esc.PrintLine("Total bruto de itens" + new string(' ', NumColunasCondensado - ("Total bruto de itens".Length + pCFe.infCFe.total.ICMSTot.vProd.Length)) + pCFe.infCFe.total.ICMSTot.vProd);
                decimal dDesconto = 0.00M;
                decimal dOutro = 0.00M;
                decimal dTotalDescontoAcrescimoItem = 0.00M;

                if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vDesc))
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc) > 0)
                        dDesconto = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc);
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vOutro))
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro) > 0)
                        dOutro = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro);

                // Net item adjustment is surcharge minus discount: vOutro 2.00 and vDesc 5.00 give
                // -3.00. It prints only when non-zero, formatted with {0:n} under en-US, so 1234.5
                // shows as "1,234.50".
                dTotalDescontoAcrescimoItem = dOutro - dDesconto;
                if (dTotalDescontoAcrescimoItem != 0)
                    Esc.PrintLine("Total de descontos/acrescimos sobre item" + new string(' ', NumColunasCondensado - ("Total de descontos/acrescimos sobre item".Length + string.Format("{0:n}", dTotalDescontoAcrescimoItem).Length)) + string.Format("{0:n}", dTotalDescontoAcrescimoItem));

                // DescAcrEntr may be absent; in that case no subtotal discount or surcharge lines
                // print.
                if (pCFe.infCFe.total.DescAcrEntr != null)
                {
                    if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vDescSubtot))
                        if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vDescSubtot) > 0)
                        {
                            Log("Desconto sobre subtotal");
                            Esc.PrintLine("Desconto sobre subtotal" + new string(' ', NumColunasCondensado - 1 - ("Desconto sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vDescSubtot.Length)) + "-" + pCFe.infCFe.total.DescAcrEntr.vDescSubtot);
                        }
                    if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot))
                        if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot) > 0)
                        {
                            Log("Acrescimo sobre subtotal");
                            Esc.PrintLine("Acrescimo sobre subtotal" + new string(' ', NumColunasCondensado - 1 - ("Acrescimo sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot.Length)) + "+" + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot);
                        }
                }
                Log("Total");
                Esc.SendCommand(new int[] { 27, 69, 1 });
                // Total is emphasized by the {27,69,1}/{27,69,0} pair and right-aligned to the
                // condensed width.
                Esc.PrintLine("TOTAL R$" + new string(' ', NumColunasCondensado - ("TOTAL R$".Length + pCFe.infCFe.total.vCFe.Length)) + pCFe.infCFe.total.vCFe);
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.PrintLine("");
                Log("Meios de pagamento");
                // One line per payment method, with the name on the left and the amount
                // right-aligned.
                foreach (MP pagto in pCFe.infCFe.pgto.MP)
                {
                    Esc.PrintLine(pagto.getNomeForma() + new string(' ', NumColunasCondensado - (pagto.getNomeForma().Length + pagto.vMP.Length)) + pagto.vMP);
                }
                Log("Troco");
                // 9 is the length of "Troco R$ ", including its trailing space.
                Esc.PrintLine("Troco R$ " + new string(' ', NumColunasCondensado - 9 - pCFe.infCFe.pgto.vTroco.Length) + pCFe.infCFe.pgto.vTroco);
                Esc.SendCommand(new int[] { 27, 33, 0 });
                Log("nObservações do fisco");
                // Exactly one separator ends this section: after the last observation if there are
                // any, otherwise on its own.
                if (pCFe.infCFe.infAdic.obsFisco != null && pCFe.infCFe.infAdic.obsFisco.Count > 0)
                {
                    int i = 0;
                    Esc.PrintLine("");
                    Esc.PrintLine("Observações do fisco");
                    foreach (obsFisco Obs in pCFe.infCFe.infAdic.obsFisco)
                    {
                        i++;
                        // Counter i finds the last element, which is the one followed by the
                        // separator.
                        if (i == pCFe.infCFe.infAdic.obsFisco.Count)
                        {
                            Esc.PrintLine(Obs.xTexto);
                            Esc.PrintLine(Linha());
                        }
                        else
                            Esc.PrintLine(Obs.xTexto);
                    }
                }
                else
                    Esc.PrintLine(Linha());

                Log("Observações do contribuinte");
                Esc.PrintLine("Observações do contribuinte");
                // The heading always prints; the contributor's text follows only when present.
                if (!String.IsNullOrEmpty(pCFe.infCFe.infAdic.infCpl))
                    Esc.PrintLine(pCFe.infCFe.infAdic.infCpl);

                // Tax-estimate block prints only when vCFeLei12741 is set; the 3 reserves space
                // for "R$ ".
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.vCFeLei12741))
                {
                    Log("Valor aproximado dos tributos");
                    Esc.SendCommand(new int[] { 27, 33, 1 });
                    Esc.PrintLine("Valor aproximado dos tributos deste cupom" + new string(' ', NumColunasCondensado - 3 - ("Valor aproximado dos tributos deste cupom".Length + pCFe.infCFe.total.vCFeLei12741.Length)) + "R$ " + pCFe.infCFe.total.vCFeLei12741);
                    // The law note is 31 characters, so this pads it to the full condensed width.
                    Esc.PrintLine("(Conforme Lei Fed. 12.741/2012)" + new string(' ', NumColunasCondensado - 31));
                    Esc.SendCommand(new int[] { 27, 33, 0 });
                }
                Esc.PrintLine(Linha());


                Log("Final do corpo do CF-e");
                Log("Inicio do rodapé do CF-e");

                //data emissao com segundos
                DateTime datahora = DateTime.ParseExact(pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                Esc.SendCommand(new int[] { 27, 97, 1 });
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("SAT No. " + pCFe.infCFe.ide.nserieSAT);
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.PrintLine(datahora.ToString("dd/MM/yyyy - HH:mm:ss"));
                Esc.PrintLine("");
                Esc.SendCommand(new int[] { 27, 33, 1 });
                Esc.SendCommand(new int[] { 27, 69, 1 });
                // Replace strips every "CFe" in Id, leaving the access key that also feeds the
                // barcode and QR payload below.
                Esc.PrintLine(Util.formataNumCFeEspacos(pCFe.infCFe.Id.Replace("CFe", "")));
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.SendCommand(new int[] { 27, 33, 0 });
                Esc.PrintLine("");
                Log("ImprimeCodigoBarrasCODE128");
                Log("CFe: " + pCFe.infCFe.Id.Replace("CFe", ""));
                Esc.PrintBarCode128C(pCFe.infCFe.Id.Replace("CFe", ""));
                Esc.PrintLine("");
                Esc.PrintLine("");
                Esc.PrintLine("");
                string cod_barras = "";
                // QR payload fields, separated by '|': key, 14-digit timestamp, total, customer
                // CPF and CNPJ joined, signature. If neither CPF nor CNPJ is set, the fourth field
                // is empty. imprimeCFeCanc splits this same layout.
                cod_barras = pCFe.infCFe.Id.Replace("CFe", "") + "|" + pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi + "|" + pCFe.infCFe.total.vCFe + "|" + pCFe.infCFe.dest.CPF + pCFe.infCFe.dest.CNPJ + "|" + pCFe.infCFe.ide.assinaturaQRCODE;

                Log("ImprimeCodigoQRCODE");
                Esc.PrintQrCode(cod_barras, 2);
                Esc.PrintLine("");
                Esc.PrintLine("");
                Esc.SendCommand(new int[] { 27, 97, 0 });
                Log("Final do rodapé do CF-e");


                // Paper cut, then the port closes while still inside the try.
                Esc.SendCommand(new int[] { 0x1D, 0x56, 66, 0 });
                Esc.PortClose();

            }

            catch (Exception ex)
            {
                // Any failure, including bad input data, closes the port before rethrowing; the
                // finally then restores the culture.
                Esc.PortClose();
                throw ex;
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaChamador;
            }
        }

        /// <summary>
        /// Prints a cancellation receipt in three parts: the issuer header, the cancelled sale's
        /// data rebuilt from pQrCodeVenda, and the cancellation's own data and codes.
        /// </summary>
        public void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            string sTag = "";
            // Caller culture is saved for the finally, as in imprimeCFe.
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {

                Esc.AutoPortControl = false;
                Esc.PortOpen();
                Esc.SendCommand(new int[] { 27, 64 });
                Esc.SendCommand(new int[] { 27, 61, 1 });
                Esc.SendCommand(new int[] { 27, 77, 0 });
                Esc.SendCommand(new int[] { 27, 116, 3 });
                Esc.SendCommand(new int[] { 27, 82, 12 });
                Esc.SendCommand(new int[] { 27, 50 });//linha fina
                //Cabeçalho 
                Log("Inicio do cabeçalho do CF-e canc");


                Esc.SendCommand(new int[] { 27, 97, 1 });
                if (pCFeCanc.infCFe.emit.xFant != null)
                    Esc.PrintLine(pCFeCanc.infCFe.emit.xFant);
                Esc.PrintLine(pCFeCanc.infCFe.emit.xNome);
                sTag = sTag + pCFeCanc.infCFe.emit.enderEmit.xLgr + " " + pCFeCanc.infCFe.emit.enderEmit.nro + " " + pCFeCanc.infCFe.emit.enderEmit.xCpl;
                Esc.PrintLine(sTag);
                sTag = "";
                sTag = sTag + pCFeCanc.infCFe.emit.enderEmit.xBairro + " " + pCFeCanc.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFeCanc.infCFe.ide.cUF.Trim());
                Esc.PrintLine(sTag);
                sTag = "";
                sTag = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.emit.CNPJ));
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IE))
                    sTag = sTag + " IE " + string.Format("{0:000\\.000\\.000\\.000}", Convert.ToInt64(pCFeCanc.infCFe.emit.IE.Trim()));
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IM))
                    sTag = sTag + " IM " + pCFeCanc.infCFe.emit.IM.Trim();
                Log("CNJP, IE e IM do estabelecimento");
                Esc.PrintLine(sTag);
                Esc.SendCommand(new int[] { 27, 97, 0 }); Esc.PrintLine("------------------------------------------------");
                Log("Final do cabeçalho do CF-e canc");
                // Unlike the sale receipt, this path switches the thread culture to pt-BR, until the
                // receipt is done.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR", false);

                Esc.SendCommand(new int[] { 27, 97, 1 });
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("Extrato No. " + pCFeCanc.infCFe.ide.nCFe);
                Esc.PrintLine("CUPOM FISCAL ELETRÔNICO - SAT");
                Esc.PrintLine("CANCELAMENTO");
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.SendCommand(new int[] { 27, 97, 0 });
                Esc.PrintLine("------------------------------------------------");
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO");
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.PrintLine("");
                // The customer document comes from the cancellation record, not from the sale's QR
                // payload.
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CPF))
                    Esc.PrintLine("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CPF)));
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CNPJ))
                    Esc.PrintLine("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CNPJ)));
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("TOTAL: R$ " + pCFeCanc.infCFe.total.vCFe);
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.SendCommand(new int[] { 27, 97, 0 });
                Esc.PrintLine("");

                // Temporary CFe used only to hold the sale key and emission time taken from the QR
                // string.
                CFe lCFe = new CFe();
                // pQrCodeVenda must follow the layout built in imprimeCFe: field 0 is the sale
                // key, and field 1 starts with yyyyMMdd followed by HHmmss. Fewer fields or a
                // shorter field 1 throw before anything else prints.
                string[] vSplit = pQrCodeVenda.Split(new char[] { '|' });

                lCFe.infCFe.Id = "CFe" + vSplit[0];
                lCFe.infCFe.ide.dEmi = vSplit[1].Substring(0, 8);
                lCFe.infCFe.ide.hEmi = vSplit[1].Substring(8, 6);
                //data emissao com segundos
                DateTime datahora = DateTime.ParseExact(lCFe.infCFe.ide.dEmi + lCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                Esc.SendCommand(new int[] { 27, 97, 1 });
                // This line uses the cancellation's SAT serial, since the QR payload carries no
                // serial.
                Esc.SendCommand(new int[] { 27, 69, 1 }); Esc.PrintLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.PrintLine(datahora.ToString("dd/MM/yyyy - HH:mm:ss"));
                Esc.PrintLine("");
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.SendCommand(new int[] { 27, 33, 1 });
                Esc.PrintLine(Util.formataNumCFeEspacos(lCFe.infCFe.Id.Replace("CFe", "")));
                Esc.SendCommand(new int[] { 27, 33, 0 });
                Esc.PrintBarCode128C((lCFe.infCFe.Id.Replace("CFe", "")));
                // Reprints the sale QR code from the string exactly as the caller passed it.
                Esc.PrintQrCode(pQrCodeVenda, 1);
                Esc.SendCommand(new int[] { 27, 97, 0 });
                Esc.PrintLine("------------------------------------------------");


                //data emissao com segundos
                datahora = DateTime.ParseExact(pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                Esc.SendCommand(new int[] { 27, 97, 1 });

                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.PrintLine("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
                Esc.PrintLine("");
                Esc.PrintLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.PrintLine(datahora.ToString("dd/MM/yyyy - HH:mm:ss"));
                Esc.PrintLine("");
                Esc.SendCommand(new int[] { 27, 69, 1 });
                Esc.SendCommand(new int[] { 27, 33, 1 });
                Esc.PrintLine(Util.formataNumCFeEspacos(pCFeCanc.infCFe.Id.Replace("CFe", "")));
                Esc.SendCommand(new int[] { 27, 69, 0 });
                Esc.SendCommand(new int[] { 27, 33, 0 });
                Esc.PrintBarCode128C(pCFeCanc.infCFe.Id.Replace("CFe", ""));
                string cod_barras = "";
                // Same QR layout as the sale receipt, filled from the cancellation record.
                cod_barras = pCFeCanc.infCFe.Id.Replace("CFe", "") + "|" + pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi + "|" + pCFeCanc.infCFe.total.vCFe + "|" + pCFeCanc.infCFe.dest.CPF + pCFeCanc.infCFe.dest.CNPJ + "|" + pCFeCanc.infCFe.ide.assinaturaQRCODE;
                Esc.PrintQrCode(cod_barras, 2);

                Esc.SendCommand(new int[] { 27, 97, 0 });
                // Paper cut ends the receipt; the port closes on this path, and the catch closes
                // it on failure.
                Esc.SendCommand(new int[] { 0x1D, 0x56, 66, 5 });
                Esc.PortClose();

            }

            catch (Exception ex)
            {
                Esc.PortClose();
                throw ex;
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaChamador;
            }
        }

        public void limpaRetorno()
        {
            
        }
        /// <summary>
        /// Reads the XML file into a string, deserializes it into a CFe with Util.FromXml and
        /// prints it; parse errors reach the caller before the port opens.
        /// </summary>
        public void imprimeCFePorPathXML(string pPath)
        {
            CFe oCFe = Util.FromXml<CFe>(Util.XmlToString(pPath));
            imprimeCFe(oCFe);
        }
        /// <summary>
        /// All progress messages go through this wrapper to Util.Log.
        /// </summary>
        private void Log(string pLog)
        {
            Util.Log(pLog);
        }
        /// <summary>
        /// Separator of NumColunasNormal dashes (48 by default), used even between condensed
        /// sections.
        /// </summary>
        private string Linha()
        {
            StringBuilder str = new StringBuilder();
            str.Append('-', this.NumColunasNormal);
            return str.ToString();
        }
    }
}
