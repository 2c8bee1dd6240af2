/*
 * Builds ESC/POS command streams for a receipt printer and sends them as raw bytes: plain text,
 * the lines of a text file, SAT CF-e sale receipts (extrato) and cancellation receipts. Every
 * public print method appends printer commands and text to the shared buffer field through
 * addBuffer and addBufferLine, where each command code becomes one char, and then calls
 * printBuffer. printBuffer removes diacritics, encodes the buffer as ISO-8859-1, sends it to the
 * printer named by Porta and empties the buffer. Layout widths come from NumColunasNormal for
 * dashed lines and NumColunasCondensado for right-aligned amounts. The two CF-e methods change the
 * thread culture and restore the caller's culture in finally. Because buffer is instance state,
 * overlapping calls on one instance would mix their output.
 */
using System;
using System.Collections;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SATLib
{
    public class SpoolEscPos : ComandosEsc, IImpressora
    {
        /// <summary>
        /// Holds the pending print job as a string: command codes are stored as chars whose values
        /// equal the bytes to send, and receipt text sits between them. printBuffer turns it into
        /// bytes and then empties it.
        /// </summary>
        private string buffer = "";
        /// <summary>
        /// Leaves both column counts at 0 and Porta unset, so callers must set NumColunasNormal,
        /// NumColunasCondensado and Porta before printing; the padding arithmetic in imprimeCFe
        /// needs widths larger than its labels.
        /// </summary>
        public SpoolEscPos() { }
        public int iRetorno
        {
            get;
            set;
        }
        /// <summary>
        /// Number of characters in a dashed separator built by Linha, for the normal font.
        /// </summary>
        public int NumColunasNormal
        {
            get;
            set;
        }
        /// <summary>
        /// Line width in the condensed font (ESC ! 1). Amounts are right-aligned to it by padding
        /// with spaces, and long item lines are wrapped against it.
        /// </summary>
        public int NumColunasCondensado
        {
            get;
            set;
        }
        /// <summary>
        /// Destination handed to RawPrinterHelper.SendBytesToPrinter in printBuffer.
        /// </summary>
        public string Porta
        {
            get;
            set;
        }
        public string Velocidade
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to 48 normal and 64 condensed columns.
        /// </summary>
        public SpoolEscPos(string pPorta, string pVelocidade)
        {
            this.NumColunasNormal = 48;
            this.NumColunasCondensado = 64;
            this.Porta = pPorta;
        }
        /// <summary>
        /// Same as the constructor above, but takes both column widths from the caller.
        /// </summary>
        public SpoolEscPos(string pPorta, string pVelocidade, int pColunasNormal, int pColunasCondensado)
        {
            this.NumColunasNormal = pColunasNormal;
            this.NumColunasCondensado = pColunasCondensado;
            this.Porta = pPorta;
        }

        private void addBuffer(string pValor)
        {
            buffer += pValor;
        }

        /// <summary>
        /// Each code becomes one char with that value, for example {27, 64} becomes ESC followed by
        /// '@'.
        /// </summary>
        private void addBuffer(int[] pValor)
        {
            addBuffer(IntArrayToStringCmd(pValor));
        }

        /// <summary>
        /// Appends LF (code 10) after the text, so the printer prints and advances one line.
        /// </summary>
        private void addBufferLine(string pValor)
        {
            addBuffer(pValor + IntArrayToStringCmd(new int[] {10}));
        }

        /// <summary>
        /// The order matters: diacritics are removed before encoding, so accented letters reach the
        /// Latin-1 encoder as their base letters. The whole buffer is logged, control characters
        /// included, before it is sent.
        /// </summary>
        private void printBuffer()
        {
            Encoding encLatin1 = Encoding.GetEncoding("iso-8859-1");
            buffer = Util.RemoveDiacritics(buffer);

            Log("Inicio da impressao");
            Log(buffer);
            Log("Fim da impressao");

            // ISO-8859-1 maps each char from 0 to 255 to the byte of the same value, so the
            // command chars built by IntArrayToStringCmd come out as exactly the intended bytes,
            // for example char 29 becomes byte 0x1D.
            byte[] bufferByte = encLatin1.GetBytes(buffer);

            RawPrinterHelper.SendBytesToPrinter(this.Porta, bufferByte);
            // The buffer is cleared after the send; a receipt that fails on the way clears it in
            // its catch, so nothing of it is prepended to the next print job.
            buffer = "";
        }

        /// <summary>
        /// Prints one block of text as a complete job. ESC @ resets the printer, ESC = 1 selects it
        /// as the device, ESC M 0 picks font A and ESC 3 40 sets the line spacing to 40 units. The
        /// text is followed by a feed-and-cut.
        /// </summary>
        public void imprimeTexto(string pTexto)
        {
            addBuffer(new int[] { 27, 64 });
            addBuffer(new int[] { 27, 61, 1 });
            addBuffer(new int[] { 27, 77, 0 });
            addBuffer(new int[] { 27, 116, 3 }); //Set Code table å Select character code table <Cast table 1 for ESC t> 
            addBuffer(new int[] { 27, 82, 12 }); //fonte internacional
            addBuffer(new int[] { 27, 51, 40 });
            addBufferLine(pTexto);
            // GS V 66 5 feeds 5 more units and then makes a partial cut. Passing the converted
            // string to addBuffer gives the same bytes as passing the int array.
            addBuffer(IntArrayToStringCmd(new int[] { 29, 86, 66, 5 })); // corte de papel
            printBuffer();
        }

        /// <summary>
        /// Reads every line of the file before anything is added to the buffer, so a read error
        /// leaves the buffer untouched. No reset or font commands are sent, so the file prints in
        /// whatever mode the printer is already in. Errors are logged and rethrown.
        /// </summary>
        public void imprimeTextoArquivo(string pPathArquivo)
        {
            //String que irão receber os dados lidos
            string lDado = null;
            ArrayList arrTexto = new ArrayList();

            try
            {
                using (StreamReader sr = File.OpenText(pPathArquivo))
                {
                    while ((lDado = sr.ReadLine()) != null)
                    {
                        arrTexto.Add(lDado);
                    }
                }

                // Each line read gets its own LF, because ReadLine removes the line terminators.
                for (int i = 0; i < arrTexto.Count; ++i)
                {
                    this.addBufferLine(arrTexto[i].ToString());
                }

                addBuffer(IntArrayToStringCmd(new int[] {29, 86, 66, 5})); // corte de papel
                printBuffer();
            }
            catch (Exception e)
            {
                Log("traduzTxtImpressao -> Erro: " + e.Message.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Lays out the sale receipt in three parts: a centered header with the issuer's data, a
        /// body with items, totals, payments and notes in condensed columns, and a footer with the
        /// SAT number, the issue time, the Id digits as text, a Code 128 barcode and a QR code. It
        /// ends with a cut and a single printBuffer call.
        /// </summary>
        public void imprimeCFe(CFe pCFe)
        {
            string tmp = "";
            // The caller's culture is saved here so that finally can restore it whatever happens
            // below.
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                //--------------------------------------------------
                this.addBuffer(new int[] { 27, 64 });
                // ESC M 0 selects font A; ESC t and ESC R then set the code table and the
                // international character set.
                this.addBuffer(new int[] { 27, 77, 0 });
                this.addBuffer(new int[] { 27, 116, 3 }); //Set Code table å Select character code table <Cast table 1 for ESC t> 
                this.addBuffer(new int[] { 27, 82, 12 }); //fonte internacional
                this.addBuffer(new int[] { 27, 51, 40 });

                //--------------------------------------------------
                //CABECALHO
                //--------------------------------------------------
                this.addBuffer(new int[] { 27, 97, 1 }); //alinha centro

                Log("Inicio do cabeçalho do CF-e");
                Log("Nome do estabelecimento");
                this.addBuffer(new int[] { 27, 97, 1 }); //alinha centro                
                // The trade name is optional and is printed only when present; the legal name
                // xNome is always printed.
                if (pCFe.infCFe.emit.xFant != null)
                {
                    this.addBufferLine(pCFe.infCFe.emit.xFant); 
                }
                this.addBufferLine(pCFe.infCFe.emit.xNome); 

                // Null address parts take part in the concatenation as empty strings.
                tmp = tmp + pCFe.infCFe.emit.enderEmit.xLgr + " " + pCFe.infCFe.emit.enderEmit.nro + " " + pCFe.infCFe.emit.enderEmit.xCpl;
                this.addBufferLine(tmp);
                tmp = "";
                // The state code in ide.cUF is turned into the text printed next to the city by
                // Util.UFIbge.
                tmp = tmp + pCFe.infCFe.emit.enderEmit.xBairro + " " + pCFe.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFe.infCFe.ide.cUF.Trim());
                this.addBufferLine(tmp);
                tmp = "";
                Log("Endereço");
                // tmp is empty at this point, so this prints a blank line after the address.
                this.addBufferLine(tmp);
                tmp = "";

                // Convert.ToInt64 parses the digits, and the custom format puts the 14 digits back
                // with literal separators; the backslashes make '.' a literal instead of a decimal
                // point. For example, "01234567000189" parses to 1234567000189 and is printed as
                // 01.234.567/0001-89, with the leading zero restored by the "00" pattern. Any
                // non-digit text throws a FormatException.
                tmp = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", System.Convert.ToInt64(pCFe.infCFe.emit.CNPJ));

                if(!string.IsNullOrEmpty(pCFe.infCFe.emit.IE))
                {
                    // IE is trimmed before parsing and laid out as a 12-digit mask, for example
                    // 123456789012 becomes 123.456.789.012.
                    tmp = tmp + " IE " + string.Format("{0:000\\.000\\.000\\.000}", System.Convert.ToInt64(pCFe.infCFe.emit.IE.Trim()));
                }
                
                if (!string.IsNullOrEmpty(pCFe.infCFe.emit.IM))
                {
                    tmp = tmp + " IM " + pCFe.infCFe.emit.IM.Trim();
                }

                Log("CNJP, IE e IM do estabelecimento");
                this.addBufferLine(tmp);
                // ESC a 0 returns to left alignment before the dashed line.
                this.addBuffer(new int[] { 27, 97, 0 });
                this.addBufferLine(this.Linha()); //linha tracejada
                Log("Final do cabeçalho do CF-e");

                //--------------------------------------------------
                //CORPO
                //--------------------------------------------------

                Log("Inicio do corpo do CFe");

                // The en-US culture makes the "{0:n}" total below use a dot as the decimal
                // separator. The caller's culture is restored when the receipt is done.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

                this.addBuffer(new int[] { 27, 97, 1 }); //alinha centro
                this.addBuffer(new int[] { 27, 69, 1 }); //enfatizado
                // ESC E 1 turns emphasis on for the title lines, and ESC E 0 below turns it off.
                this.addBufferLine("Extrato No. " + pCFe.infCFe.ide.nCFe);
                this.addBufferLine("CUPOM FISCAL ELETRÔNICO - SAT");
                this.addBuffer(new int[] { 27, 69, 0 }); //normal
                this.addBuffer(new int[] { 27, 97, 0 }); //alinha esquerda
                this.addBufferLine(this.Linha()); //linha tracejada

                Log("CPF/CNPJ CONSUMIDOR");
                // An 11-digit CPF is printed as 123.456.789-09. CPF and CNPJ are checked
                // separately, so if both are filled both lines are printed.
                if (!string.IsNullOrEmpty(pCFe.infCFe.dest.CPF))
                {
                    this.addBufferLine("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", System.Convert.ToInt64(pCFe.infCFe.dest.CPF)));
                    this.addBufferLine(this.Linha()); //linha tracejada
                }
                if (!string.IsNullOrEmpty(pCFe.infCFe.dest.CNPJ))
                {
                    this.addBufferLine("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", System.Convert.ToInt64(pCFe.infCFe.dest.CNPJ)));
                    this.addBufferLine(this.Linha()); //linha tracejada
                }

                // ESC ! 1 switches to the smaller font B, which is why the widths from here on use
                // NumColunasCondensado instead of NumColunasNormal.
                this.addBuffer(new int[] { 27, 33, 1 }); //condensado
                this.addBufferLine(("#   COD   DESC   QTD   UN   VL UN R$   (VL TR R$)*   VL ITEM R$").PadRight(NumColunasCondensado, ' '));
                this.addBuffer(new int[] { 27, 33, 0 }); //normal
                this.addBufferLine(this.Linha()); //linha tracejada

                Log("Itens do CF-e");
                // For each item, strInterna collects the left-hand text (number, code,
                // description, quantity, unit, unit price and, in parentheses, vItem12741), and
                // strExterna holds vProd, which is right-aligned. Convert.ToDecimal parses with
                // the current culture, which is en-US at this point, so a value like "1.500" is
                // read as one and a half.
                foreach (det d in pCFe.infCFe.det)
                {
                    string strInterna = "";

                    strInterna = strInterna + d.nItem + " ";
                    strInterna = strInterna + d.prod.cProd + " ";
                    strInterna = strInterna + d.prod.xProd + " ";
                    // A whole quantity prints with no decimals and any other quantity with four:
                    // "2.0000" prints as 2, and "1.5" prints as 1.5000.
                    strInterna = strInterna + string.Format((Convert.ToDecimal(d.prod.qCom) % 1 == 0) ? "{0:0}" : "{0:0.0000}", Convert.ToDecimal(d.prod.qCom)) + " ";
                    strInterna = strInterna + d.prod.uCom + " X ";
                    strInterna += d.prod.vUnCom;
                    strInterna = strInterna + "(" + d.imposto.vItem12741 + ")";

                    string strExterna = "";
                    strExterna += d.prod.vProd;

                    this.addBuffer(new int[] { 27, 33, 1 });

                    // When both parts fit, spaces fill the gap so the line is exactly
                    // NumColunasCondensado wide. For example, at 64 columns with 40 and 6
                    // characters, 18 spaces are inserted.
                    if ((strInterna.Length + strExterna.Length) <= NumColunasCondensado)
                    {
                        this.addBufferLine(strInterna + new string(' ', NumColunasCondensado - (strInterna.Length + strExterna.Length)) + strExterna); //produto
                    }
                    else
                    {
                        // Long text is cut into chunks of NumColunasCondensado-6 characters, each
                        // printed on its own line, until less than one chunk remains. The
                        // remainder shares a line with the price if both fit in the reduced width;
                        // otherwise the price goes on its own line, right-aligned. For example, at
                        // 64 columns, 130 characters of text with a 5-character price give chunks
                        // of 58 and 58, then 14 characters, 45 spaces and the price.
                        string tmpInterna = "";

                        while (strInterna.Length >= (NumColunasCondensado - 6))
                        {
                            tmpInterna = strInterna.Substring(0, (NumColunasCondensado - 6));
                            strInterna = strInterna.Substring(NumColunasCondensado - 6);
                            this.addBufferLine(tmpInterna);
                        }

                        if ((strInterna.Length + strExterna.Length) <= NumColunasCondensado - 6)
                        {
                            this.addBufferLine(strInterna + new string(' ', NumColunasCondensado - (strInterna.Length + strExterna.Length)) + strExterna); //produto
                        }
                        else
                        {
                            this.addBufferLine(strInterna);
                            this.addBufferLine(strExterna.PadLeft(NumColunasCondensado));
                        }
                    }

                    // The -1 leaves room for the sign character, so label, spaces, sign and value
                    // add up to NumColunasCondensado. For example, with the 19-character label,
                    // "1.00" and 64 columns, 40 spaces make 19+40+1+4 = 64. The label and value
                    // must fit in that width, or new string throws for a negative count. Only
                    // values above zero are printed.
                    if (!string.IsNullOrEmpty(d.prod.vDesc))
                    {
                        if (Convert.ToDecimal(d.prod.vDesc) > 0)
                        {
                            this.addBufferLine("desconto sobre item" + new string(' ', NumColunasCondensado - 1 - (("desconto sobre item").Length + d.prod.vDesc.Length)) + "-" + d.prod.vDesc);
                        }
                    }

                    if (!string.IsNullOrEmpty(d.prod.vOutro))
                    {
                        if (Convert.ToDecimal(d.prod.vOutro) > 0)
                        {
                            this.addBufferLine("acrescimo sobre item" + new string(' ', NumColunasCondensado - 1 - (("acrescimo sobre item").Length + d.prod.vOutro.Length)) + "+" + d.prod.vOutro);
                        }
                    }

                    if (!string.IsNullOrEmpty(d.prod.vRatDesc))
                    {
                        if (Convert.ToDecimal(d.prod.vRatDesc) > 0)
                        {
                            this.addBufferLine("rateio de desconto sobre subtotal" + new string(' ', NumColunasCondensado - 1 - (("rateio de desconto sobre subtotal").Length + d.prod.vRatDesc.Length)) + "-" + d.prod.vRatDesc);
                        }
                    }

                    if (!string.IsNullOrEmpty(d.prod.vRatAcr))
                    {
                        if (Convert.ToDecimal(d.prod.vRatAcr) > 0)
                        {
                            this.addBufferLine("rateio de acrescimo sobre subtotal" + new string(' ', NumColunasCondensado - 1 - (("rateio de acrescimo sobre subtotal").Length + d.prod.vRatAcr.Length)) + "+" + d.prod.vRatAcr);
                        }
                    }

                    // Normal mode is restored after each item, and the next item sets condensed
                    // mode again.
                    this.addBuffer(new int[] { 27, 33, 0 }); //normal
                }

                this.addBufferLine(this.Linha()); //linha tracejada

                Log("Totalização do CF-e");

                this.addBuffer(new int[] { 27, 33, 1 }); //condensado
                this.addBufferLine("Total bruto de itens" + new string(' ', NumColunasCondensado - (("Total bruto de itens").Length + pCFe.infCFe.total.ICMSTot.vProd.Length)) + pCFe.infCFe.total.ICMSTot.vProd);

                // Only positive values are taken from the totals, so a missing, empty, zero or
                // negative vDesc or vOutro counts as 0.
                decimal valDesc = 0;
                decimal vlAcr = 0;
                decimal totalDesconto = 0;

                if (!string.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vDesc))
                {
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc) > 0)
                    {
                        valDesc = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc);
                    }
                }

                if (!string.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vOutro))
                {
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro) > 0)
                    {
                        vlAcr = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro);
                    }
                }

                // The net is the surcharge minus the discount: vOutro 2.00 with vDesc 5.00 gives
                // -3.00, which "{0:n}" under en-US prints as -3.00 (and 1234.5 as 1,234.50). The
                // line is left out when the net is zero.
                totalDesconto = vlAcr - valDesc;

                if (totalDesconto != 0)
                {
                    this.addBufferLine("Total de descontos/acrescimos sobre item" + new string(' ', NumColunasCondensado - (("Total de descontos/acrescimos sobre item").Length + string.Format("{0:n}", totalDesconto).Length)) + string.Format("{0:n}", totalDesconto));
                }

                // DescAcrEntr may be absent from the CF-e, so it is checked for null before its
                // fields are read.
                if (pCFe.infCFe.total.DescAcrEntr != null)
                {
                    if (!string.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vDescSubtot))
                    {
                        if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vDescSubtot) > 0)
                        {
                            Log("Desconto sobre subtotal");
                            this.addBufferLine("Desconto sobre subtotal" + new string(' ', NumColunasCondensado - 1 - (("Desconto sobre subtotal").Length + pCFe.infCFe.total.DescAcrEntr.vDescSubtot.Length)) + "-" + pCFe.infCFe.total.DescAcrEntr.vDescSubtot);
                        }
                    }
                    if (!string.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot))
                    {
                        if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot) > 0)
                        {
                            Log("Acrescimo sobre subtotal");
                            this.addBufferLine("Acrescimo sobre subtotal" + new string(' ', NumColunasCondensado - 1 - (("Acrescimo sobre subtotal").Length + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot.Length)) + "+" + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot);
                        }
                    }
                }

                Log("Total");
                this.addBuffer(new int[] { 27, 69, 1 }); //ENFATIZADO
                // The total is printed in emphasized mode, padded in the same way as the other
                // amount lines.
                this.addBufferLine("TOTAL R$" + new string(' ', NumColunasCondensado - (("TOTAL R$").Length + pCFe.infCFe.total.vCFe.Length)) + pCFe.infCFe.total.vCFe);
                this.addBuffer(new int[] { 27, 69, 0 }); //NORMAL

                this.addBufferLine("");

                Log("Meios de pagamento");
                foreach (MP m in pCFe.infCFe.pgto.MP)
                {
                    // Each payment line puts the name from getNomeForma on the left and vMP
                    // right-aligned.
                    this.addBufferLine(m.getNomeForma() + new string(' ', NumColunasCondensado - (m.getNomeForma().Length + m.vMP.Length)) + m.vMP);
                }

                Log("Troco");
                // The 9 is the length of "Troco R$ ", including its trailing space.
                this.addBufferLine("Troco R$ " + new string(' ', NumColunasCondensado - 9 - pCFe.infCFe.pgto.vTroco.Length) + pCFe.infCFe.pgto.vTroco);

                this.addBuffer(new int[] { 27, 33, 0 }); //normal

                Log("nObservações do fisco");
                // The counter i finds the last observation so that the dashed line follows it.
                // With no observations, only the dashed line is printed.
                if (pCFe.infCFe.infAdic.obsFisco != null && pCFe.infCFe.infAdic.obsFisco.Count > 0)
                {
                    int i = 0;
                    this.addBufferLine("");
                    this.addBufferLine("Observações do fisco");
                    foreach (obsFisco o in pCFe.infCFe.infAdic.obsFisco)
                    {
                        i++;
                        if (i == pCFe.infCFe.infAdic.obsFisco.Count)
                        {
                            this.addBufferLine(o.xTexto);
                            this.addBufferLine(this.Linha());
                        }
                        else
                        {
                            this.addBufferLine(o.xTexto);
                        }
                    }
                }
                else
                {
                    this.addBufferLine(this.Linha()); //linha tracejada
                }

                Log("Observações do contribuinte");
                // The heading is printed even when there is no infCpl text to follow it.
                this.addBufferLine("Observações do contribuinte");
                if (!string.IsNullOrEmpty(pCFe.infCFe.infAdic.infCpl))
                {
                    this.addBufferLine(pCFe.infCFe.infAdic.infCpl);
                }

                Log("Valor aproximado dos tributos");
                if (!string.IsNullOrEmpty(pCFe.infCFe.total.vCFeLei12741))
                {
                    this.addBuffer(new int[] { 27, 33, 1 }); //condensado

                    Log("NumColunasCondensado: " + NumColunasCondensado.ToString());
                    Log("pCFe.infCFe.total.vCFeLei12741: " + pCFe.infCFe.total.vCFeLei12741);

                    // The -3 makes room for "R$ " in front of the value, so the line fills
                    // NumColunasCondensado exactly.
                    this.addBufferLine("Valor aproximado dos tributos deste cupom" + new string(' ', NumColunasCondensado - 3 - (("Valor aproximado dos tributos deste cupom").Length + pCFe.infCFe.total.vCFeLei12741.Length)) + "R$ " + pCFe.infCFe.total.vCFeLei12741);
                    // 31 is the length of the legal note, so the trailing spaces pad the line to
                    // full condensed width.
                    this.addBufferLine("(Conforme Lei Fed. 12.741/2012)" + new string(' ', NumColunasCondensado - 31));
                    this.addBuffer(new int[] { 27, 33, 0 });
                }

                this.addBufferLine(Linha()); //linha tracejada

                Log("Final do corpo do CF-e");

                //--------------------------------------------------
                //RODAPE
                //--------------------------------------------------

                Log("Inicio do rodapé do CF-e");

                // The 8-digit date and 6-digit time are joined and parsed with the invariant
                // culture, so the result does not depend on the culture set above. A value with
                // the wrong length throws a FormatException.
                System.DateTime dtEmi = System.DateTime.ParseExact(pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                this.addBuffer(new int[] {27, 97, 1}); //alinha centro
                this.addBuffer(new int[] {27, 69, 1}); //enfatizado
                this.addBufferLine("SAT No. " + pCFe.infCFe.ide.nserieSAT);
                this.addBuffer(new int[] {27, 69, 0}); //normal
                this.addBufferLine(dtEmi.ToString("dd/MM/yyyy - HH:mm:ss"));

                this.addBufferLine("");

                this.addBuffer(new int[] {27, 33, 1}); //condensado
                this.addBuffer(new int[] {27, 69, 1}); //negrito
                // The Id without its "CFe" prefix is printed as text in condensed bold, spaced out
                // by Util.formataNumCFeEspacos, and then encoded in the barcode below.
                this.addBufferLine(Util.formataNumCFeEspacos(pCFe.infCFe.Id.Replace("CFe", "")));
                this.addBuffer(new int[] {27, 69, 0}); //normal
                this.addBuffer(new int[] {27, 33, 0}); //normal

                this.addBufferLine("");

                Log("ImprimeCodigoBarrasCODE128");
                Log("CFe: " + pCFe.infCFe.Id.Replace("CFe", ""));
                PrintBarCode128C(pCFe.infCFe.Id.Replace("CFe", ""));

                this.addBufferLine("");
                this.addBufferLine("");
                this.addBufferLine("");

                string stringQrCode = "";

                // The QR payload is five '|'-separated fields: the Id digits, date and time,
                // total, consumer document and assinaturaQRCODE. CPF and CNPJ are joined in one
                // field, and a missing one adds nothing, so the field is empty when the consumer
                // has neither.
                stringQrCode =   pCFe.infCFe.Id.Replace("CFe", "") + "|"
                                 + pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi + "|"
                                 + pCFe.infCFe.total.vCFe + "|"
                                 + pCFe.infCFe.dest.CPF + pCFe.infCFe.dest.CNPJ + "|"
                                 + pCFe.infCFe.ide.assinaturaQRCODE;

                Log("ImprimeCodigoQRCODE");
                PrintQrCode(stringQrCode, 2);

                this.addBufferLine("");
                this.addBufferLine("");

                this.addBuffer(new int[] {27, 97, 0}); //alinha esquerda

                Log("Final do rodapé do CF-e");

                //--------------------------------------------------

                this.addBuffer(new int[] { 29, 86, 66, 0 });
                // A single send for the whole receipt, so nothing reaches the printer if any step
                // above throws.
                this.printBuffer();
                
            }
            catch (Exception e)
            {
                // The exception is rethrown after the buffer is emptied, so the caller still sees
                // the failure.
                buffer = "";
                throw e;
            }
            finally
            {
                // This runs on success and failure alike, so the en-US switch made above never
                // outlasts the call.
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaChamador;
            }
        }

        /// <summary>
        /// Prints a cancellation receipt with the issuer header, the cancelled sale's data and then
        /// the cancellation's own data. pQrCodeVenda must be the sale's QR payload: field 0 gives
        /// the Id digits and the first 14 characters of field 1 give its date and time. With fewer
        /// fields, or a shorter field 1, an indexing exception is thrown. ESC 2 here selects the
        /// default line spacing instead of the fixed spacing used for sales.
        /// </summary>
        public void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            string tmp = "";
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                //--------------------------------------------------
                //CABECALHO
                //--------------------------------------------------
                this.addBuffer(new int[] {27, 64});
                this.addBuffer(new int[] {27, 61, 1});
                this.addBuffer(new int[] {27, 77, 0});
                this.addBuffer(new int[] {27, 116, 3}); //Set Code table å Select character code table <Cast table 1 for ESC t> 
                this.addBuffer(new int[] {27, 82, 12}); //fonte internacional
                this.addBuffer(new int[] {27, 50});

                Log("Inicio do cabeçalho do CF-e canc");

                this.addBuffer(new int[] {27, 97, 1}); //alinha centro
                if (pCFeCanc.infCFe.emit.xFant != null)
                {
                    this.addBufferLine(pCFeCanc.infCFe.emit.xFant);
                }
                this.addBufferLine(pCFeCanc.infCFe.emit.xNome); 
                tmp = tmp + pCFeCanc.infCFe.emit.enderEmit.xLgr + " " + pCFeCanc.infCFe.emit.enderEmit.nro + " " + pCFeCanc.infCFe.emit.enderEmit.xCpl;
                this.addBufferLine(tmp);
                tmp = "";
                tmp = tmp + pCFeCanc.infCFe.emit.enderEmit.xBairro + " " + pCFeCanc.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFeCanc.infCFe.ide.cUF.Trim());
                this.addBufferLine(tmp);
                tmp = "";

                tmp = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", System.Convert.ToInt64(pCFeCanc.infCFe.emit.CNPJ));
                if (!string.IsNullOrEmpty(pCFeCanc.infCFe.emit.IE))
                {
                    tmp = tmp + " IE " + string.Format("{0:000\\.000\\.000\\.000}", System.Convert.ToInt64(pCFeCanc.infCFe.emit.IE.Trim()));
                }
                if (!string.IsNullOrEmpty(pCFeCanc.infCFe.emit.IM))
                {
                    tmp = tmp + " IM " + pCFeCanc.infCFe.emit.IM.Trim();
                }

                Log("CNJP, IE e IM do estabelecimento");
                this.addBufferLine(tmp);
                this.addBuffer(new int[] {27, 97, 0});
                // A fixed 48-dash separator rather than Linha(), so its width does not follow
                // NumColunasNormal.
                this.addBufferLine("------------------------------------------------");
                Log("Final do cabeçalho do CF-e canc");
                //--------------------------------------------------
                //CORPO
                //--------------------------------------------------

                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR", false);

                this.addBuffer(new int[] {27, 97, 1}); //alinha centro
                this.addBuffer(new int[] {27, 69, 1}); //enfatizado
                this.addBufferLine("Extrato No. " + pCFeCanc.infCFe.ide.nCFe);
                this.addBufferLine("CUPOM FISCAL ELETRÔNICO - SAT");
                this.addBufferLine("CANCELAMENTO");
                this.addBuffer(new int[] {27, 69, 0}); //normal
                this.addBuffer(new int[] {27, 97, 0}); //alinha esquerda
                this.addBufferLine("------------------------------------------------");
                //--------------------------------------------------
                this.addBuffer(new int[] {27, 69, 1});
                this.addBufferLine("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO");
                this.addBuffer(new int[] {27, 69, 0});
                this.addBufferLine("");

                if (!string.IsNullOrEmpty(pCFeCanc.infCFe.dest.CPF))
                {
                    this.addBufferLine("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", System.Convert.ToInt64(pCFeCanc.infCFe.dest.CPF)));
                }
                if (!string.IsNullOrEmpty(pCFeCanc.infCFe.dest.CNPJ))
                {
                    this.addBufferLine("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", System.Convert.ToInt64(pCFeCanc.infCFe.dest.CNPJ)));
                }

                this.addBuffer(new int[] {27, 69, 1});
                this.addBufferLine("TOTAL: R$ " + pCFeCanc.infCFe.total.vCFe);
                //--------------------------------------------------
                this.addBuffer(new int[] {27, 69, 0});
                this.addBuffer(new int[] {27, 97, 0}); //alinha esquerda
                this.addBufferLine("");

                // A new CFe is used only to carry the Id and date taken from the sale's QR string,
                // since the cancellation object is not used for the sale's side.
                CFe outCFe = new CFe();
                string[] arr = pQrCodeVenda.Split('|');
                outCFe.infCFe.Id = "CFe" + arr[0];
                outCFe.infCFe.ide.dEmi = arr[1].Substring(0, 8);
                outCFe.infCFe.ide.hEmi = arr[1].Substring(8, 6);

                System.DateTime dtEmi = System.DateTime.ParseExact(outCFe.infCFe.ide.dEmi + outCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                this.addBuffer(new int[] {27, 97, 1}); //alinha centro
                this.addBuffer(new int[] {27, 69, 1}); //enfatizado
                this.addBufferLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                this.addBuffer(new int[] {27, 69, 0}); //normal
                this.addBufferLine(dtEmi.ToString("dd/MM/yyyy - HH:mm:ss"));
                this.addBufferLine("");

                this.addBuffer(new int[] {27, 69, 1}); //enfatizado
                this.addBuffer(new int[] {27, 33, 1}); //condensado
                this.addBufferLine(Util.formataNumCFeEspacos(outCFe.infCFe.Id.Replace("CFe", "")));
                this.addBuffer(new int[] {27, 33, 0}); //normal
                PrintBarCode128C(outCFe.infCFe.Id.Replace("CFe", ""));
                // The sale's QR payload is printed unchanged, and the cancellation gets its own QR
                // code further down.
                PrintQrCode(pQrCodeVenda, 1);

                this.addBuffer(new int[] {27, 97, 0}); //alinha esquerda                
                this.addBufferLine("------------------------------------------------");

                //--------------------------------------------------

                dtEmi = System.DateTime.ParseExact(pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                this.addBuffer(new int[] {27, 97, 1}); //alinha centro
                this.addBuffer(new int[] {27, 69, 1});
                this.addBufferLine("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
                this.addBufferLine("");
                this.addBufferLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                this.addBuffer(new int[] {27, 69, 0});
                this.addBufferLine(dtEmi.ToString("dd/MM/yyyy - HH:mm:ss"));
                this.addBufferLine("");
                this.addBuffer(new int[] {27, 69, 1});
                this.addBuffer(new int[] {27, 33, 1});
                this.addBufferLine(Util.formataNumCFeEspacos(pCFeCanc.infCFe.Id.Replace("CFe", "")));
                this.addBuffer(new int[] {27, 69, 0});
                this.addBuffer(new int[] {27, 33, 0});
                PrintBarCode128C(pCFeCanc.infCFe.Id.Replace("CFe", ""));

                string stringQrCode = "";

                // The same five-field layout as the sale QR code in imprimeCFe, built from the
                // cancellation's fields.
                stringQrCode =   pCFeCanc.infCFe.Id.Replace("CFe", "") + "|"
                                 + pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi + "|"
                                 + pCFeCanc.infCFe.total.vCFe + "|"
                                 + pCFeCanc.infCFe.dest.CPF + pCFeCanc.infCFe.dest.CNPJ + "|"
                                 + pCFeCanc.infCFe.ide.assinaturaQRCODE;

                PrintQrCode(stringQrCode, 2);

                this.addBuffer(new int[] { 27, 97, 0 });
                // GS V 66 5 feeds and makes a partial cut once everything else is in the buffer.
                this.addBuffer(new int[] { 29, 86, 66, 5 });
                this.printBuffer();
            }
            catch (Exception e)
            {
                buffer = "";
                throw e;
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaChamador;
            }
        }

        public void limpaRetorno() { }

        /// <summary>
        /// The file is read into a string by Util.XmlToString and deserialized into a CFe by
        /// Util.FromXml; that CFe is then printed by imprimeCFe, so parse errors come out before
        /// anything is added to the buffer.
        /// </summary>
        public void imprimeCFePorPathXML(string pPath)
        {
            CFe oCFe = Util.FromXml<CFe>(Util.XmlToString(pPath));

            this.imprimeCFe(oCFe);
        }

        /// <summary>
        /// Each code becomes one char. Convert.ToChar throws an OverflowException for values
        /// outside the char range, and that error is logged and rethrown. Only values from 0 to 255
        /// come out unchanged from the Latin-1 encoding in printBuffer.
        /// </summary>
        private string IntArrayToStringCmd(int[] pCommand)
        {
            try
            {
                string comando = "";

                for (int n = 0; n < pCommand.Length; n++)
                {
                    comando += Convert.ToChar(pCommand[n]).ToString();
                }
                return comando;
            }
            catch (Exception e)
            {
                Log("Erro em EscPos.intArrayToStringCmd: " + e.Message);
                throw e;
            }
        }

        private void Log(string pLog)
        {
            Util.Log(pLog);
        }

        /// <summary>
        /// Returns NumColunasNormal dashes, for example 48 with the default constructor, and an
        /// empty string when the width is 0.
        /// </summary>
        private string Linha()
        {
            var builder = new StringBuilder();
            builder.Append('-', this.NumColunasNormal);
            return builder.ToString();
        }

        /// <summary>
        /// Prints a numeric string as Code 128 using code set C, where each symbol holds two
        /// digits. Digits are taken in pairs: "3512" becomes {35, 12}, and tamanho counts 1 and 2
        /// to find the end of each pair. The input must be an even number of digits, since any
        /// non-digit pair makes Convert.ToInt32 throw.
        /// </summary>
        private void PrintBarCode128C(string pBarCode)
        {
            int tamanho = 1;
            int i = 0;
            string concatena = "";
            int[] intArray = new int[pBarCode.Length / 2];

            foreach (char c in pBarCode)
            {
                concatena += c.ToString();

                if (tamanho == 2)
                {
                    intArray[i] = Convert.ToInt32(concatena);
                    concatena = "";
                    tamanho = 0;
                    i++;
                }
                tamanho++;
            }
            this.addBuffer(new int[] {27, 33, 1}); //condensado
            // GS h sets the bar height to 81 dots, and GS w 2 below sets the module width.
            this.addBuffer(new int[] {29, 104, 81}); //Transmite a altura do código de barras
            this.addBuffer(new int[] {27, 33, 1});
            this.addBuffer(new int[] {29, 119, 2}); //Transmite a largura do código de barras
            this.addBuffer(new int[] {27, 33, 1});
            // GS k 73 prints CODE128 with a length byte that counts the data: the pairs plus the
            // two bytes 123 and 67 ("{C"), which select code set C. For example, 44 digits give 22
            // pairs and a length of 24.
            this.addBuffer(new int[] {29, 107, 73, pBarCode.Length / 2 + 2, 123, 67}); //Imprime código de barras
            this.addBuffer(intArray);
            this.addBuffer(new int[] {27, 33, 0}); //normal
        }

        /// <summary>
        /// Adds a QR code using GS ( k functions: it centers the output, sets the module size to 5
        /// and error correction level 48, stores the data and then prints the stored symbol.
        /// </summary>
        private void PrintQrCode(string pQrCode, int pLinesToFeedAfter = 2)
        {
            try 
            {
                pQrCode = pQrCode.Trim();

                Log("QrCode: " + pQrCode);
                this.addBuffer(new int[] {27, 97, 1, 10});
                this.addBuffer(new int[] {29, 40, 107, 3, 0, 49, 67, 5}); //QR Code: Select the size of the module
                this.addBuffer(new int[] {29, 40, 107, 3, 0, 49, 69, 48}); //QR Code: Select the error correction level

                Encoding encLatin1 = Encoding.GetEncoding("iso-8859-1");
                // The store function's length counts the data plus 3 bytes (49, 80, 48) and is
                // split little-endian into pL and pH. For example, 100 characters give 103, so pL
                // is 103 and pH is 0; 300 characters give 303, so pL is 47 and pH is 1.
                int command_length = pQrCode.Length + 3;
                byte byte1 = (byte) (command_length % 256);
                byte byte2 = (byte) (command_length / 256);
                byte[] preStore = new byte[] { 29, 40, 107, byte1, byte2, 49, 80, 48 };
                // The round trip through a Latin-1 string and back returns the same eight byte
                // values, because Latin-1 maps 0 to 255 one to one.
                string decode = encLatin1.GetString(preStore);

                int[] storeQrCode_top = encLatin1.GetBytes(decode).Select(x => (int) x).ToArray();
                this.addBuffer(storeQrCode_top);

                // Latin-1 writes one byte per character, so the byte count equals the
                // pQrCode.Length used in the length prefix above.
                byte[] storeQrCodes = encLatin1.GetBytes(pQrCode);

                this.addBuffer(storeQrCodes.Select(x => (int)x).ToArray());
                this.addBuffer(new int[] {29, 40, 107, 3, 0, 49, 81, 48, 12});
            }
            catch (Exception e) 
            {
                throw e;
            }
        }
    }
}
