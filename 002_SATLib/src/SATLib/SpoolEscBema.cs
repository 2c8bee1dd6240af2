/*
 * Builds printer command byte streams for receipts and sends each one to the printer as a single
 * raw job. Every public print method starts by queuing the setup command arrays into the shared
 * buffer. It then adds text lines, encoded in code page 860, and command chunks. It ends with
 * Guilhotina and printBuffer, which joins all chunks and passes them to RawPrinterHelper with
 * Porta as the target. imprimeCFe lays out a sale receipt from a CFe object, and imprimeCFeCanc
 * lays out a cancellation receipt using the sale's QR string. Right-aligned amounts are padded
 * from the column counts set by the constructors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SATLib
{
    /// <summary>
    /// Holds one receipt at a time as a list of byte chunks. The two column counts drive every
    /// padded amount line, so a count that is too small shifts the layout or makes a padding count
    /// negative.
    /// </summary>
    public class SpoolEscBema : ComandosEsc, IImpressora
    {
        /// <summary>
        /// Holds byte[] chunks in the order they are queued. Each public print method fills it and
        /// ends with printBuffer, so calls on one instance must not overlap, or their chunks would
        /// mix into one job.
        /// </summary>
        ArrayList buffer = new ArrayList();

        /// <summary>
        /// Does not run DefineComandos and leaves both column counts at 0. With 0 columns, Linha
        /// returns an empty string, and any padded amount line asks new String for a negative
        /// count, which throws ArgumentOutOfRangeException.
        /// </summary>
        public SpoolEscBema()
        {
        }

        /// <summary>
        /// Assigns the command fields declared in ComandosEsc with the byte sequences this class
        /// queues. Both parameterized constructors call it, so every print method sends these
        /// arrays.
        /// </summary>
        private void DefineComandos()
        {
            InicializaImpressora = new byte[] { ESC, 0x40 };
            HabilitaImpressora = new byte[] { ESC, 61, 1 };
            DefineSetComandos = new byte[] { GS, 249, 32, 0 };
            DefineEspacamentoEntreLinhas = new byte[] { ESC, 50 };
            DefineFonteA = new byte[] { ESC, 77, 0 };
            Guilhotina = new byte[] { ESC, 119 };

            // ModoFont1 and DesligaModo hold the same three bytes, so either one resets the mode
            // that a Liga* mode array turned on.
            ModoFont1 = new byte[] { ESC, 33, 0x00 };
            ModoFont2 = new byte[] { ESC, 33, 0x01 };
            LigaModoEnfatizado = new byte[] { ESC, 33, 0x8 };
            LigaModoAlturaDupla = new byte[] { ESC, 33, 0x10 };
            LigaModoLarguraDupla = new byte[] { ESC, 33, 0x20 };
            LigaModoSublinhado = new byte[] { ESC, 33, 0x80 };
            DesligaModo = new byte[] { ESC, 33, 0x00 };
            CharPagePC860 = new byte[] { ESC, 116, 8 };
            CharSetLatinAmerica = new byte[] { ESC, 82, 12 };

            LigaCentralizado = new byte[] { ESC, 0x61, 1 };
            DesligaCentralizado = new byte[] { ESC, 0x61, 0 };
            LigaNegrito = new byte[] { ESC, 0x45 };
            DesligaNegrito = new byte[] { ESC, 0x46 };

            LigaCondensado = new byte[] { ESC, 0xF };
            DesligaCondensado = new byte[] { ESC, 0x12 };
        }

        /// <summary>
        /// Fixes the widths at 48 normal and 64 condensed columns. These values feed Linha and
        /// every padded line, and Porta is the name handed to RawPrinterHelper.
        /// </summary>
        public SpoolEscBema(string pPorta, string pVelocidade)
        {
            NumColunasNormal = 48;
            NumColunasCondensado = 64;
            Porta = pPorta;

            DefineComandos();
        }

        /// <summary>
        /// The condensed width must hold each label plus its value. For example, "Total de
        /// descontos/acrescimos sobre item" is 40 characters, so with a 6-character amount it needs
        /// at least 46 columns.
        /// </summary>
        public SpoolEscBema(string pPorta, string pVelocidade, int pColunasNormal, int pColunasCondensado)
        {
            NumColunasNormal = pColunasNormal;
            NumColunasCondensado = pColunasCondensado;
            Porta = pPorta;

            DefineComandos();
        }

        public int iRetorno { get; set; }

        public int NumColunasNormal { get; set; }

        public int NumColunasCondensado { get; set; }
        public string Porta { get; set; }
        public string Velocidade { get; set; }

        /// <summary>
        /// Encodes through StrToByte before queuing, so every text chunk uses the same code page as
        /// the rest of the job.
        /// </summary>
        private void addBuffer(string pValor)
        {
            buffer.Add(StrToByte(pValor));
        }
        private void addBuffer(byte[] pValor)
        {
            buffer.Add(pValor);
        }
        /// <summary>
        /// Queues the encoded text followed by NovaLinha. An empty string yields just the line
        /// break, which is how the receipts print blank lines.
        /// </summary>
        private void addBufferLine(string pValor)
        {
            addBuffer(StrToByte(pValor));
            addBuffer(NovaLinha);
        }
        /// <summary>
        /// All queued chunks are joined in the order they were added and sent as one job. The
        /// buffer is cleared after SendBytesToPrinter returns; a receipt that fails on the way
        /// clears it in its catch, so nothing of it leads the next job.
        /// </summary>
        private void printBuffer()
        {
            byte[] buffer1 = new byte[0];

            for (int i = 0; i < buffer.Count; i++)
            {
                byte[] item = (byte[])buffer[i];
                buffer1 = buffer1.Concat(item).ToArray();
            }

            Log("Inicio da impressao");
            RawPrinterHelper.SendBytesToPrinter(Porta, buffer1);

            buffer.Clear();

            Log("Fim da impressao");
        }

        /// <summary>
        /// Queues the same four setup arrays as the receipt methods, then the text and an extra
        /// NovaLinha for a blank line before Guilhotina. Line breaks embedded in pTexto pass
        /// through as encoded characters.
        /// </summary>
        public void imprimeTexto(string pTexto)
        {
            addBuffer(InicializaImpressora);
            addBuffer(DefineSetComandos);
            addBuffer(DefineEspacamentoEntreLinhas);
            addBuffer(CharPagePC860);

            addBufferLine(pTexto);
            addBuffer(NovaLinha);
            addBuffer(Guilhotina);

            printBuffer();
        }

        /// <summary>
        /// Reads every line before queuing anything, so a missing or unreadable file throws before
        /// the buffer is touched. ReadLine strips line endings, and addBufferLine puts NovaLinha
        /// back after each line.
        /// </summary>
        public void imprimeTextoArquivo(string pPathArquivo)
        {
            string line;
            ArrayList arrTxt = new ArrayList();

            try
            {
                using (StreamReader sr = File.OpenText(pPathArquivo))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        arrTxt.Add(line);
                    }
                }

                addBuffer(InicializaImpressora);
                addBuffer(DefineSetComandos);
                addBuffer(DefineEspacamentoEntreLinhas);
                addBuffer(CharPagePC860);
                for (int i = 0; i < arrTxt.Count; i++)
                {
                    addBufferLine(arrTxt[i].ToString());
                }
                addBuffer(Guilhotina);
                printBuffer();
            }
            catch (Exception e)
            {
                Log("traduzTxtImpressao -> Erro: " + e.Message.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Lays out a sale receipt top to bottom and sends it as one job. Any exception along the
        /// way, such as a non-numeric document number, a malformed date or a negative padding
        /// count, clears the queued chunks and rethrows. The finally block puts back the caller's
        /// culture in every case.
        /// </summary>
        public void imprimeCFe(CFe pCFe)
        {
            string sTexto = "";
            // Captured before the try, so the finally block can restore it whether the receipt
            // prints or throws.
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                addBuffer(InicializaImpressora);
                addBuffer(DefineSetComandos);
                addBuffer(DefineEspacamentoEntreLinhas);
                addBuffer(CharPagePC860);


                Log("Inicio do cabeçalho do CF-e");

                addBuffer(LigaCentralizado);
                // xFant is optional and is skipped when null. xNome is always queued.
                if (pCFe.infCFe.emit.xFant != null)
                {
                    addBufferLine(pCFe.infCFe.emit.xFant);
                }
                addBufferLine(pCFe.infCFe.emit.xNome);

                //Endereco
                sTexto = "";
                // Address parts are joined by single spaces. A null part becomes an empty string
                // in concatenation, which leaves a doubled space.
                sTexto = sTexto + pCFe.infCFe.emit.enderEmit.xLgr + " " + pCFe.infCFe.emit.enderEmit.nro + " " + pCFe.infCFe.emit.enderEmit.xCpl;
                addBufferLine(sTexto);

                sTexto = "";
                // The last part is Util.UFIbge applied to the trimmed ide.cUF. Trim throws
                // NullReferenceException if cUF is null.
                sTexto = sTexto + pCFe.infCFe.emit.enderEmit.xBairro + " " + pCFe.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFe.infCFe.ide.cUF.Trim());
                addBufferLine(sTexto);

                sTexto = "";
                //CNPJ/IE/IM
                sTexto = "CNPJ " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFe.infCFe.emit.CNPJ));
                if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IE))
                {
                    // IE is trimmed, converted and laid out as four groups of three digits, padded
                    // with leading zeros to twelve digits. IM is printed only trimmed.
                    sTexto = sTexto + " IE " + String.Format(@"{0:000\.000\.000\.000}", Convert.ToInt64(pCFe.infCFe.emit.IE.Trim()));
                }
                if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IM))
                {
                    sTexto = sTexto + " IM " + pCFe.infCFe.emit.IM.Trim();
                }
                Log("CNJP, IE e IM do estabelecimento");
                addBufferLine(sTexto);

                //imprime-se linha de centralizado
                addBuffer(DesligaCentralizado);
                // A fixed literal rather than Linha(), so its length does not follow
                // NumColunasNormal.
                addBufferLine("------------------------------------------------");

                Log("Final do cabeçalho do CF-e");

                Log("Inicio do corpo do CFe");
                // Sets the culture until the receipt is done; the caller's is restored at the end.
                // From here "{0:n}" uses a dot for decimals, e.g. -1.5 prints as "-1.50".
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
                addBuffer(LigaCentralizado);
                addBuffer(LigaNegrito);
                //Numero Extrato
                addBufferLine("Extrato No. " + pCFe.infCFe.ide.nCFe);
                addBufferLine("CUPOM FISCAL ELETRÔNICO - SAT");
                addBuffer(DesligaNegrito);
                addBuffer(DesligaCentralizado);
                // Linha gives NumColunasNormal dashes, which is 48 with the two-argument
                // constructor.
                addBufferLine(Linha());

                // CPF/CNPJ
                Log("CPF/CNPJ CONSUMIDOR");
                // CPF and CNPJ are checked separately, so if both are filled, two consumer lines
                // print, each with its own separator. A CPF "01234567890" prints as
                // "012.345.678-90".
                if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CPF))
                {
                    addBufferLine("CPF/CNPJ do consumidor: " + String.Format(@"{0:000\.000\.000\-00}", Convert.ToInt64(pCFe.infCFe.dest.CPF)));
                    addBufferLine(Linha());
                }
                if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CNPJ))
                {
                    addBufferLine("CPF/CNPJ do consumidor: " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFe.infCFe.dest.CNPJ)));
                    addBufferLine(Linha());
                }

                addBuffer(LigaCondensado);
                // PadRight only extends the column header to the condensed width. A narrower width
                // leaves the header as it is.
                addBufferLine("#   COD   DESC   QTD   UN   VL UN R$   (VL TR R$)*   VL ITEM R$".PadRight(NumColunasCondensado, ' '));
                addBuffer(DesligaCondensado);
                addBufferLine(Linha());

                Log("Itens do CF-e");
                decimal sdesconto;
                decimal sacrescimo;
                decimal svalorFinal;
                // Each item prints inside its own condensed on/off pair. First comes a description
                // line ending in vProd, then up to four adjustment lines.
                foreach (det Item in pCFe.infCFe.det)
                {
                    sTexto = "";
                    sTexto = sTexto + Item.nItem + " ";
                    sTexto = sTexto + Item.prod.cProd + " ";
                    sTexto = sTexto + Item.prod.xProd + " ";
                    sTexto = sTexto + Item.prod.qCom + " ";
                    sTexto = sTexto + Item.prod.uCom + " X ";
                    sTexto += Item.prod.vUnCom;
                    sTexto = sTexto + "(" + Item.imposto.vItem12741 + ")";

                    string sTelefonico = "";
                    sTelefonico += Item.prod.vProd;

                    addBuffer(LigaCondensado);
                    // Right-aligns vProd when both parts fit. With 64 columns, a 40-character
                    // description and "12.50" get 19 spaces between them. Longer lines are queued
                    // joined, without padding.
                    if (sTexto.Length + sTelefonico.Length <= NumColunasCondensado)
                    {
                        addBufferLine(sTexto + new String(' ', NumColunasCondensado - (sTexto.Length + sTelefonico.Length)) + sTelefonico);
                    }
                    else
                    {
                        addBufferLine(sTexto + sTelefonico);
                    }

                    // An adjustment prints only when its string parses above zero.
                    // Convert.ToDecimal uses the en-US culture set above, so "1.00" reads as 1.
                    // The extra 1 subtracted leaves room for the sign: "desconto sobre item" (19
                    // characters) plus "1.00" gets 40 spaces, then "-1.00", for 64 characters in
                    // all.
                    if (!String.IsNullOrEmpty(Item.prod.vDesc))
                    {
                        if (Convert.ToDecimal(Item.prod.vDesc) > 0)
                        {
                            addBufferLine("desconto sobre item" + new String(' ', NumColunasCondensado - 1 - ("desconto sobre item".Length + (Item.prod.vDesc).Length)) + "-" + Item.prod.vDesc);
                        }
                    }

                    if (!String.IsNullOrEmpty(Item.prod.vOutro))
                    {
                        if (Convert.ToDecimal(Item.prod.vOutro) > 0)
                        {
                            addBufferLine("acrescimo sobre item" + new String(' ', NumColunasCondensado - 1 - ("acrescimo sobre item".Length + (Item.prod.vOutro).Length)) + "+" + Item.prod.vOutro);
                        }
                    }
                    // The subtotal-share labels are 33 and 34 characters long, so a long amount
                    // makes the padding count negative sooner than for the item labels.
                    if (!String.IsNullOrEmpty(Item.prod.vRatDesc))
                    {
                        if (Convert.ToDecimal(Item.prod.vRatDesc) > 0)
                        {
                            addBufferLine("rateio de desconto sobre subtotal" + new String(' ', NumColunasCondensado - 1 - ("rateio de desconto sobre subtotal".Length + (Item.prod.vRatDesc).Length)) + "-" + Item.prod.vRatDesc);
                        }
                    }
                    if (!String.IsNullOrEmpty(Item.prod.vRatAcr))
                    {
                        if (Convert.ToDecimal(Item.prod.vRatAcr) > 0)
                        {
                            addBufferLine("rateio de acrescimo sobre subtotal" + new String(' ', NumColunasCondensado - 1 - ("rateio de acrescimo sobre subtotal".Length + (Item.prod.vRatAcr).Length)) + "+" + Item.prod.vRatAcr);
                        }
                    }
                    addBuffer(DesligaCondensado);
                }
                addBufferLine(Linha());

                Log("Totalização do CF-e");
                addBuffer(LigaCondensado);
                // "Total bruto de itens" is 20 characters. If it plus vProd exceeds the width, new
                // String throws and the catch abandons the receipt.
                addBufferLine("Total bruto de itens" + new String(' ', NumColunasCondensado - ("Total bruto de itens".Length + pCFe.infCFe.total.ICMSTot.vProd.Length)) + pCFe.infCFe.total.ICMSTot.vProd);
                sdesconto = 0;
                sacrescimo = 0;
                svalorFinal = 0;
                // Only totals above zero are kept, so an empty, zero or negative vDesc or vOutro
                // counts as 0.
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vDesc))
                {
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc) > 0)
                    {
                        sdesconto = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc);
                    }
                }
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vOutro))
                {
                    if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro) > 0)
                    {
                        sacrescimo = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro);
                    }
                }
                // Impressão do desconto sobre item do bloco de totalização
                svalorFinal = sacrescimo - sdesconto;
                // The net adjustment is surcharge minus discount. For example, vOutro 3.00 and
                // vDesc 1.00 give 2, printed "2.00". Equal amounts give 0 and skip the line. The
                // width uses the formatted length, so a minus sign is counted.
                if (svalorFinal != 0)
                {
                    addBufferLine("Total de descontos/acrescimos sobre item" + new String(' ', NumColunasCondensado - ("Total de descontos/acrescimos sobre item".Length + String.Format("{0:n}", svalorFinal).Length)) + String.Format("{0:n}", svalorFinal));
                }

                // Impressão do subtotal da nota
                if (pCFe.infCFe.total.DescAcrEntr != null)
                {
                    if (pCFe.infCFe.total.DescAcrEntr.vDescSubtot != null)
                    {
                        if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vDescSubtot))
                        {
                            // The subtotal discount and surcharge print only when above zero, each
                            // with its sign and the same one-column allowance as the item
                            // adjustments.
                            if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vDescSubtot) > 0)
                            {
                                Log("Desconto sobre subtotal");
                                addBufferLine("Desconto sobre subtotal" + new String(' ', NumColunasCondensado - 1 - ("Desconto sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vDescSubtot.Length)) + "-" + pCFe.infCFe.total.DescAcrEntr.vDescSubtot);
                            }
                        }
                    }
                    if (pCFe.infCFe.total.DescAcrEntr.vAcresSubtot != null)
                    {
                        if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot))
                        {
                            if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot) > 0)
                            {
                                Log("Acrescimo sobre subtotal");
                                addBufferLine("Acrescimo sobre subtotal" + new String(' ', NumColunasCondensado - 1 - ("Acrescimo sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot.Length)) + "+" + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot);
                            }
                        }
                    }
                }

                Log("Total");
                addBuffer(LigaNegrito);
                // "TOTAL R$" is 8 characters, and vCFe is printed as received, right-aligned in
                // bold.
                addBufferLine("TOTAL R$" + new String(' ', NumColunasCondensado - ("TOTAL R$".Length + pCFe.infCFe.total.vCFe.Length)) + pCFe.infCFe.total.vCFe);
                addBuffer(DesligaNegrito);
                addBufferLine("");

                Log("Meios de pagamento");

                // One line per payment entry, with getNomeForma on the left and vMP right-aligned.
                foreach (MP itemMP in pCFe.infCFe.pgto.MP)
                {
                    addBufferLine(itemMP.getNomeForma() + new String(' ', NumColunasCondensado - (itemMP.getNomeForma().Length + itemMP.vMP.Length)) + itemMP.vMP);
                }

                Log("Troco");
                // 9 is the length of "Troco R$ " including its trailing space, so vTroco ends at
                // the last condensed column.
                addBufferLine("Troco R$ " + new String(' ', NumColunasCondensado - 9 - pCFe.infCFe.pgto.vTroco.Length) + pCFe.infCFe.pgto.vTroco);


                addBuffer(DesligaCondensado);

                Log("nObservações do fisco");
                // Whether obsFisco is null, empty or filled, exactly one separator line ends this
                // section. When it is filled, the separator follows the last text.
                if (pCFe.infCFe.infAdic.obsFisco != null)
                {
                    if (pCFe.infCFe.infAdic.obsFisco.Count > 0)
                    {
                        int i = 0;
                        addBufferLine("");
                        addBufferLine("Observações do fisco");

                        foreach (obsFisco obsf in pCFe.infCFe.infAdic.obsFisco)
                        {
                            // i counts entries so the foreach can recognise the last one.
                            i++;
                            if (i == pCFe.infCFe.infAdic.obsFisco.Count)
                            {
                                addBufferLine(obsf.xTexto);
                                addBufferLine(Linha());
                            }
                            else
                            {
                                addBufferLine(obsf.xTexto);
                            }
                        }
                    }
                    else
                    {
                        addBufferLine(Linha());
                    }
                }
                else
                {
                    addBufferLine(Linha());
                }

                Log("Observações do contribuinte");
                addBufferLine("Observações do contribuinte");
                // The heading always prints. infCpl follows it, centred, only when present.
                if (!String.IsNullOrEmpty(pCFe.infCFe.infAdic.infCpl))
                {
                    addBuffer(LigaCentralizado);
                    addBufferLine(pCFe.infCFe.infAdic.infCpl);
                    addBuffer(DesligaCentralizado);
                }

                Log("Valor aproximado dos tributos");
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.vCFeLei12741))
                {
                    addBuffer(LigaCondensado);
                    Log("NumColunasCondensado: " + NumColunasCondensado);
                    Log("pCFe.infCFe.total.vCFeLei12741: " + pCFe.infCFe.total.vCFeLei12741);
                    // 3 is the length of "R$ ", so the amount ends at the last condensed column.
                    addBufferLine("Valor aproximado dos tributos deste cupom" + new String(' ', NumColunasCondensado - 3 - ("Valor aproximado dos tributos deste cupom".Length + (pCFe.infCFe.total.vCFeLei12741).Length)) + "R$ " + pCFe.infCFe.total.vCFeLei12741);
                    // 31 is the length of the legal note, so the padding makes the line exactly
                    // NumColunasCondensado wide.
                    addBufferLine("(Conforme Lei Fed. 12.741/2012)" + new String(' ', NumColunasCondensado - 31));
                    addBuffer(DesligaCondensado);
                }
                addBufferLine(Linha());
                Log("Final do corpo do CF-e");


                Log("Inicio do rodapé do CF-e");
                // dEmi must be eight digits and hEmi six. They are parsed with InvariantCulture,
                // so the thread culture does not matter here, and any other shape throws
                // FormatException.
                DateTime dDataHora = DateTime.ParseExact(pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                addBuffer(LigaCentralizado);
                addBuffer(LigaNegrito);
                addBufferLine("SAT No. " + pCFe.infCFe.ide.nserieSAT);
                addBuffer(DesligaNegrito);
                addBufferLine(dDataHora.ToString("dd/MM/yyyy - HH:mm:ss"));
                addBufferLine("");

                //imprime n´mero do cfe seguido do código de barras.
                addBuffer(LigaCondensado);
                addBuffer(LigaNegrito);
                // Replace removes every "CFe" in Id, leaving the key used for the printed number,
                // the barcode and the QR code.
                addBufferLine(Util.formataNumCFeEspacos(pCFe.infCFe.Id.Replace("CFe", "")));
                addBuffer(DesligaNegrito);
                addBuffer(DesligaCondensado);
                addBufferLine("");

                Log("ImprimeCodigoBarrasCODE128");
                Log("CFe: " + pCFe.infCFe.Id.Replace("CFe", ""));
                PrintBarCode128(pCFe.infCFe.Id.Replace("CFe", ""));

                string sQRCODE;
                sQRCODE = "";
                // The QR content is key|date and time|total|consumer document|signature. CPF and
                // CNPJ pass through NullToEmpty and are concatenated, so that field is empty when
                // neither is set.
                sQRCODE = pCFe.infCFe.Id.Replace("CFe", "") + "|" + pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi + "|" + pCFe.infCFe.total.vCFe + "|" + (Util.NullToEmpty(pCFe.infCFe.dest.CPF)) + (Util.NullToEmpty(pCFe.infCFe.dest.CNPJ)) + "|" + pCFe.infCFe.ide.assinaturaQRCODE;
                
                Log("ImprimeCodigoQRCODE");
                PrintQrCode(sQRCODE);
                addBufferLine("");
                addBufferLine("");
                addBuffer(DesligaCentralizado);
                Log("Final do rodapé do CF-e");

                // Queued last, so the cut follows the QR code and the two blank lines.
                addBuffer(Guilhotina);

                printBuffer();
            }
            catch (Exception e)
            {
                buffer.Clear();
                throw e;
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaChamador;
            }
        }


        /// <summary>
        /// Prints the same header as imprimeCFe, then the cancelled sale's data rebuilt from
        /// pQrCodeVenda, then the cancellation's own date, key, barcode and QR code. Its setup also
        /// queues CharSetLatinAmerica, which the other methods do not send.
        /// </summary>
        public void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            string sTexto = "";
            var culturaChamador = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                addBuffer(InicializaImpressora);
                addBuffer(DefineSetComandos);
                addBuffer(DefineEspacamentoEntreLinhas);
                addBuffer(CharPagePC860);
                addBuffer(CharSetLatinAmerica);

                Log("Inicio do cabeçalho do CF-e canc");

                addBuffer(LigaCentralizado);
                if (pCFeCanc.infCFe.emit.xFant != null)
                {
                    addBufferLine(pCFeCanc.infCFe.emit.xFant);
                }
                addBufferLine(pCFeCanc.infCFe.emit.xNome);

                //Endereco
                sTexto = "";
                sTexto = sTexto + pCFeCanc.infCFe.emit.enderEmit.xLgr + " " + pCFeCanc.infCFe.emit.enderEmit.nro + " " + pCFeCanc.infCFe.emit.enderEmit.xCpl;
                addBufferLine(sTexto);

                sTexto = "";
                sTexto = sTexto + pCFeCanc.infCFe.emit.enderEmit.xBairro + " " + pCFeCanc.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFeCanc.infCFe.ide.cUF.Trim());
                addBufferLine(sTexto);

                sTexto = "";
                //CNPJ/IE/IM
                sTexto = "CNPJ " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFeCanc.infCFe.emit.CNPJ));
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IE))
                {
                    sTexto = sTexto + " IE " + String.Format(@"{0:000\.000\.000\.000}", Convert.ToInt64(pCFeCanc.infCFe.emit.IE.Trim()));
                }
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IM))
                {
                    sTexto = sTexto + " IM " + pCFeCanc.infCFe.emit.IM.Trim();
                }
                Log("CNJP, IE e IM do estabelecimento");
                addBufferLine(sTexto);

                //imprime-se linha de centralizado
                addBuffer(DesligaCentralizado);
                addBufferLine("------------------------------------------------");

                Log("Final do cabeçalho do CF-e canc");

                // The cancellation receipt switches the thread to pt-BR until it is done.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR", false);
                addBuffer(LigaCentralizado);
                addBuffer(LigaNegrito);
                addBufferLine("Extrato No. " + pCFeCanc.infCFe.ide.nCFe);
                addBufferLine("CUPOM FISCAL ELETRÔNICO - SAT");
                addBufferLine("CANCELAMENTO");
                addBuffer(DesligaNegrito);
                addBuffer(LigaCentralizado);
                addBufferLine("------------------------------------------------");
                addBuffer(LigaNegrito);
                addBufferLine("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO");

                addBuffer(DesligaNegrito);
                addBuffer(NovaLinha);

                // Unlike the sale receipt, no separator follows the consumer lines here.
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CPF))
                {
                    addBufferLine("CPF/CNPJ do consumidor: " + String.Format(@"{0:000\.000\.000\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CPF)));

                }
                if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CNPJ))
                {
                    addBufferLine("CPF/CNPJ do consumidor: " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CNPJ)));
                }
                addBuffer(LigaNegrito);
                addBufferLine("TOTAL: R$ " + pCFeCanc.infCFe.total.vCFe);


                addBuffer(DesligaNegrito);
                addBuffer(DesligaCentralizado);
                addBuffer(NovaLinha);

                // The temporary CFe carries only the sale key and emission date and time taken
                // from its QR string. No other field of it is read.
                CFe lCFe = new CFe();
                // pQrCodeVenda needs at least two |-separated fields, the second starting with 14
                // digits: 8 for the date and 6 for the time. Fewer fields or a shorter second
                // field throw before anything is sent.
                string[] arrQrCodeVenda = pQrCodeVenda.Split('|');
                lCFe.infCFe.Id = "CFe" + arrQrCodeVenda[0];
                lCFe.infCFe.ide.dEmi = arrQrCodeVenda[1].Substring(0, 8);
                lCFe.infCFe.ide.hEmi = arrQrCodeVenda[1].Substring(8, 6);

                DateTime dDataHora = DateTime.ParseExact(lCFe.infCFe.ide.dEmi + lCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                addBuffer(LigaCentralizado);
                addBuffer(LigaNegrito);
                addBufferLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                addBuffer(DesligaNegrito);
                addBufferLine(dDataHora.ToString("dd/MM/yyyy - HH:mm:ss"));
                addBuffer(NovaLinha);

                //imprime n´mero do cfe seguido do código de barras.
                addBuffer(LigaNegrito);
                addBuffer(LigaCondensado);
                addBufferLine(Util.formataNumCFeEspacos(lCFe.infCFe.Id.Replace("CFe", "")));
                addBuffer(DesligaCondensado);

                PrintBarCode128(lCFe.infCFe.Id.Replace("CFe", ""));
                // The sale's QR string is printed with diacritics removed and, inside PrintQrCode,
                // trimmed, with one feed line requested.
                PrintQrCode(Util.RemoveDiacritics(pQrCodeVenda), 1);

                addBuffer(DesligaNegrito);
                addBuffer(DesligaCondensado);
                addBufferLine("------------------------------------------------");

                // This second block uses the cancellation record's own emission date and time, not
                // the sale's.
                dDataHora = DateTime.ParseExact(pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                addBufferLine("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
                addBuffer(NovaLinha);
                addBufferLine("SAT No. " + pCFeCanc.infCFe.ide.nserieSAT);
                addBuffer(DesligaNegrito);
                addBufferLine(dDataHora.ToString("dd/MM/yyyy - HH:mm:ss"));
                addBuffer(NovaLinha);

                //imprime n´mero do cfe seguido do código de barras.
                addBuffer(LigaNegrito);
                addBuffer(LigaCondensado);
                addBufferLine(Util.formataNumCFeEspacos(pCFeCanc.infCFe.Id.Replace("CFe", "")));
                addBuffer(DesligaNegrito);
                addBuffer(DesligaCondensado);

                PrintBarCode128(pCFeCanc.infCFe.Id.Replace("CFe", ""));

                string sQRCODE;
                sQRCODE = "";
                // Built in the same field order as the sale's QR content, but from the
                // cancellation record.
                sQRCODE = pCFeCanc.infCFe.Id.Replace("CFe", "") + "|" + pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi + "|" + pCFeCanc.infCFe.total.vCFe + "|" + (Util.NullToEmpty(pCFeCanc.infCFe.dest.CPF)) + (Util.NullToEmpty(pCFeCanc.infCFe.dest.CNPJ)) + "|" + pCFeCanc.infCFe.ide.assinaturaQRCODE;

                PrintQrCode(Util.RemoveDiacritics(sQRCODE));
                addBuffer(DesligaCentralizado);
                addBuffer(Guilhotina);

                printBuffer();
            }
            catch (Exception e)
            {
                buffer.Clear();
                throw e;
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
        /// Loads the file text through Util.XmlToString, turns it into a CFe with Util.FromXml, and
        /// prints it exactly as imprimeCFe does.
        /// </summary>
        public void imprimeCFePorPathXML(string pPath)
        {
            CFe lCFe = Util.FromXml<CFe>(Util.XmlToString(pPath));
            imprimeCFe(lCFe);
        }


        private string IntArrayToStringCmd(int[] pCommand)
        {
            try
            {
                string sRetorno = "";
                for (int i = 0; i < pCommand.Length; i++)
                {
                    sRetorno += Convert.ToChar(pCommand[i]).ToString();
                }
                return sRetorno;
            }
            catch (Exception e)
            {
                Log("Erro em EscPos.intArrayToStringCmd: " + e.Message);
                throw e;
            }
        }


        /// <summary>
        /// Code page 860, the one CharPagePC860 selects, so an accented letter is one byte.
        /// </summary>
        private byte[] StrToByte(string pString)
        {
            byte[] retorno;
            retorno = System.Text.Encoding.GetEncoding(860).GetBytes(pString);
            return retorno;
        }



        private void Log(string pLog)
        {
            Util.Log(pLog);
        }

        /// <summary>
        /// Counts dashes from NumColunasNormal, so separators match normal-mode lines even inside
        /// condensed sections.
        /// </summary>
        private string Linha()
        {
            StringBuilder sLinha = new StringBuilder();
            sLinha.Append('-', NumColunasNormal);
            return sLinha.ToString();
        }
        private void PrintBarCode128C(string pBarCode)
        {
            throw new Exception("Bematech não suporta BarCode128C");
        }

        /// <summary>
        /// Splits the code into two halves printed as two barcodes, each with its own size setup.
        /// Length/2 rounds down, so a 45-character code gives 22 and 23 characters. Each length is
        /// cast to byte, so a half longer than 255 characters would wrap.
        /// </summary>
        private void PrintBarCode128(string pBarCode)
        {
            string sParte1 = pBarCode.Substring(0, (pBarCode.Length / 2));
            string sParte2 = pBarCode.Substring((pBarCode.Length / 2));

            // Largura do codigo de barras 2
            addBuffer(new byte[] { 0x1d, 0x77, 2 });

            // Altura do codigo de barras 50
            addBuffer(new byte[] { 0x1d, 0x68, 50 });

            // HRI abaixo    /   0 off 1 on
            addBuffer(new byte[] { 0x1d, 0x48, 0 });

            // Impressão do código de barras
            addBuffer(new byte[] { 0X1D, //GS
                0x6b, // k
                0x49, //Seleção  kl I
                (byte)sParte1.Length // bytes de código de barras
            });
            addBuffer(StrToByte(sParte1));



            // A line break after each barcode starts the next chunk on a new line.
            addBuffer(new byte[] { 0x0D, 0x0A });

            addBuffer(new byte[] { 27, 15 });

            // Largura do codigo de barras 2
            addBuffer(new byte[] { 0x1d, 0x77, 2 });

            // Altura do codigo de barras 50
            addBuffer(new byte[] { 0x1d, 0x68, 50 });

            // HRI abaixo    /   0 off 1 on
            addBuffer(new byte[] { 0x1d, 0x48, 0 });

            // Impressão do código de barras
            addBuffer(new byte[] { 0X1D, //GS
                0x6b, // k
                0x49, //Seleção  kl I
                (byte)sParte2.Length // bytes de código de barras
            });
            addBuffer(StrToByte(sParte2));

            addBuffer(new byte[] { 0x0D, 0x0A });
        }



        /// <summary>
        /// Queues the QR command header, then the data length as two bytes with the low byte first,
        /// then the data bytes.
        /// </summary>
        private void PrintQrCode(string pQrCode, int pLinesToFeedAfter = 2)
        {

            try
            {

                pQrCode = pQrCode.Trim();
                Log("QrCode: " + pQrCode);

                // The bytes are IBM437, so store_len counts encoded bytes rather than UTF-16
                // chars. Characters outside that code page are replaced, not rejected.
                Encoding ibm437 = Encoding.GetEncoding("IBM437");

                Byte[] bytesQrCode = ibm437.GetBytes(pQrCode);

                int store_len = bytesQrCode.Length;

                addBuffer(new byte[] { 29, 107, 81 });
                addBuffer(new byte[] { 0, 8, 0, 1 });
                // The length 300 becomes "012C" and then the bytes 0x2C, 0x01.
                byte[] bytesTamanho = InverteHexa2ByteArray(IntToHex(store_len));
                addBuffer(bytesTamanho);
                addBuffer(bytesQrCode);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private byte[] GetRawBytes(string s)
        {
            if (s == null)
                return null;
            var len = s.Length * 2;
            var bytes = new byte[len];
            unsafe
            {
                fixed (void* bytesPtr = s)
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)bytesPtr, bytes, 0, len);
            }
            return bytes;
        }

        /// <summary>
        /// Four uppercase hex digits, so 300 gives "012C". Values above 0xFFFF give more digits.
        /// </summary>
        private string IntToHex(int pInteiro)
        {
            return pInteiro.ToString("X4");
        }
        /// <summary>
        /// Parses one two-digit hex pair taken by the reversing loops.
        /// </summary>
        private int HexToInt(string pHexa)
        {
            return Convert.ToInt32(pHexa, 16);
        }
        private string InverteHexa(string pHexa)
        {
            int i;
            string sRetorno;

            i = 0;
            sRetorno = "";
            while (i < 4)
            {
                sRetorno = ((char)HexToInt(pHexa.Substring(i, 2))).ToString() + sRetorno;
                i += 2;
            }
            return sRetorno;
        }
        /// <summary>
        /// Reverses the hex pairs into characters and encodes them as UTF-16 little-endian, two
        /// bytes per character, with a zero high byte below 256. It then drops index 1 and then
        /// index 2 (originally index 3). "012C" becomes 2C 00 01 00, then 2C 01. Only four-digit
        /// input yields two bytes.
        /// </summary>
        private byte[] InverteHexa2ByteArray(string pHexa)
        {
            int i;
            string sRetorno;

            i = 0;
            sRetorno = "";
            while (i < pHexa.Length)
            {
                sRetorno = ((char)HexToInt(pHexa.Substring(i, 2))).ToString() + sRetorno;
                i += 2;
            }
            List<byte> lista = new List<byte>(Encoding.GetEncoding("utf-16").GetBytes(sRetorno));
            lista.RemoveAt(1);
            lista.RemoveAt(2);

            return lista.ToArray();
        }
    }
}
