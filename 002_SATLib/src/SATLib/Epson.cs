/*
 * Builds and prints SAT fiscal receipts (CFe) and cancellation receipts on a printer through
 * functions imported from InterfaceEpsonNF.dll. The imprime* methods follow one sequence: set the
 * serial rate from Velocidade, open the port named by Porta, make one print call, then close the
 * port. They treat 1 as the only success code, and the CFe methods keep the latest result in
 * iRetorno. The formatting helpers wrap text in paired on/off control sequences. sublinhaDivisao
 * pads text to a 50- or 64-column line after limpaEspecial strips those sequences. The monta*
 * methods lay out header, body and footer lines and hand each one to ComandoTX.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SATLib
{
    public partial class Epson : IImpressora
    {
        /// <summary>
        /// Holds the result of the most recent DLL call made by the CFe print methods, where 1
        /// means success. limpaRetorno resets it to 1. montaRodape and montaCorpoCanc overwrite it
        /// with ComandoTX's 0.
        /// </summary>
        public int iRetorno { get; set; }
        /// <summary>
        /// These are the line widths used by sublinhaDivisao: 50 for normal text and 64 when the
        /// text contains the condensed-on sequence. Both are set by the constructor.
        /// </summary>
        public int NumColunasNormal { get; set; }
        public int NumColunasCondensado { get; set; }
        /// <summary>
        /// Porta is passed unchanged to EPSON_IniciaPorta. Velocidade must parse with
        /// Convert.ToInt32, or every print method throws FormatException before the port is opened.
        /// </summary>
        public string Porta { get; set; }
        public string Velocidade { get; set; }

        #region COMANDOS

        /// <summary>
        /// Each ligaX/desligaX pair is a printer control sequence. The helpers emit the on form
        /// before the text and the off form after it. limpaEspecial removes all eight so they don't
        /// count toward column widths.
        /// </summary>
        public string ligaCentraliza { get { return "\x001B" + "a" + "\x0001"; } }
        public string desligaCentraliza { get { return "\x001B" + "a" + "\0"; } }
        public string ligaSublinhado { get { return "\x001B" + "-" + "\x0001"; } }
        public string desligaSublinhado { get { return "\x001B" + "-" + "\0"; } }
        public string ligaNegrito { get { return "\x001B" + "E"; } }
        public string desligaNegrito { get { return "\x001B" + "F"; } }
        public string ligaCondensado { get { return "\x001B" + "\x000F"; } }
        public string desligaCondensado { get { return "\x001B" + "\x0012"; } }
        #endregion

        #region CONSTRUTOR

        /// <summary>
        /// Only sets default widths and the port settings. No port is opened here, because each
        /// print method opens and closes it itself.
        /// </summary>
        public Epson(string pPorta, string pVelocidade)
        {
            this.NumColunasNormal = 50;
            this.NumColunasCondensado = 64;
            this.Porta = pPorta;
            this.Velocidade = pVelocidade;
        }
        #endregion

        #region FORMATACOES

        /// <summary>
        /// The wrappers nest freely. For example, negrito(condensa(x)) yields bold-on,
        /// condensed-on, x, condensed-off, bold-off.
        /// </summary>
        public string negrito(string pTexto)
        {
            return this.ligaNegrito + pTexto + this.desligaNegrito;
        }

        public string centraliza(string pTexto)
        {
            return this.ligaCentraliza + pTexto + this.desligaCentraliza;
        }

        public string sublinha(string pTexto)
        {
            return ligaSublinhado + pTexto + desligaSublinhado;
        }

        /// <summary>
        /// Pads text with spaces so the underline spans the whole line, then underlines it. The
        /// width is 64 if the text contains the condensed-on sequence, otherwise 50, and only
        /// visible characters count. Example: "ABC" centred needs 47 spaces, so it gets 23 on the
        /// left and 24 on the right, since the odd remainder goes right. With pCentraliza false,
        /// all 47 go on the right.
        /// </summary>
        public string sublinhaDivisao(string pTexto, bool pCentraliza = true)
        {
            int iTamTxt = limpaEspecial(pTexto).Length;
            int iCompl = NumColunasNormal;
            int iCompl2 = 0;
            if (pTexto.Contains(this.ligaCondensado))
            {
                iCompl = NumColunasCondensado;
            }

            // Visible text longer than the line gets no padding.
            iCompl = Math.Max(0, iCompl - iTamTxt);
            iCompl2 = iCompl % 2;
            if (pCentraliza)
            {
                pTexto = new string(' ', iCompl / 2) + pTexto + new string(' ', (iCompl / 2) + iCompl2);//preenche o texto com espaço a esquerda e a direita para manter centralizado
            }
            else
            {
                pTexto = pTexto + new string(' ', iCompl);
            }
            return ligaSublinhado + pTexto + desligaSublinhado;
        }

        /// <summary>
        /// Removes each of the eight on/off sequences, leaving only characters that take up
        /// columns. sublinhaDivisao uses it to measure visible length.
        /// </summary>
        public string limpaEspecial(string pTexto)
        {
            pTexto = pTexto.Replace(this.ligaCondensado, "");
            pTexto = pTexto.Replace(this.ligaNegrito, "");
            pTexto = pTexto.Replace(this.ligaSublinhado, "");
            pTexto = pTexto.Replace(this.ligaCentraliza, "");
            pTexto = pTexto.Replace(this.desligaCondensado, "");
            pTexto = pTexto.Replace(this.desligaNegrito, "");
            pTexto = pTexto.Replace(this.desligaSublinhado, "");
            pTexto = pTexto.Replace(this.desligaCentraliza, "");
            return pTexto;
        }

        public string condensa(string pTexto)
        {
            return this.ligaCondensado + pTexto + this.desligaCondensado;
        }

        #endregion

        /// <summary>
        /// Returns 0 for every command without calling any imported function, so the monta* methods
        /// that route their lines through it make no DLL call.
        /// </summary>
        public int ComandoTX(string pComando)
        {
            return 0;
        }

        private void Log(string pLog)
        {
            Util.Log(pLog);
        }

        /// <summary>
        /// Every imported function returns an int status, and callers compare it with 1 for
        /// success.
        /// </summary>
        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_SAT_Imprimir(string szXML, string szTipo);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_SAT_Imprimir_Cancelamento(string szXML, string szQRCodeVenda, string szTeste);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_ConfiguraTaxaSerial(int dwTaxa);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_IniciaPorta(string pszPorta);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_FechaPorta();

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_AcionaGuilhotina(int dwTipoCorte);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_ImprimeTexto(string pszTexto);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_ImprimeTextoTag(string pszTexto);

        [DllImport("InterfaceEpsonNF.dll")]
        public static extern int EPSON_AcionaGaveta();

        /// <summary>
        /// Prints the XML file at pPath through the private string overload, then opens the cash
        /// drawer. The drawer call runs whatever the print result, since the print reports failure
        /// only through iRetorno.
        /// </summary>
        public void imprimeCFePorPathXML(string pPath)
        {
            imprimeCFe(pPath);
            EPSON_AcionaGaveta();
        }

        /// <summary>
        /// Prints the decoded XML read from the fixed file XmlDecodificado.xml under
        /// DiretorioBackupXmlCFe; pCFe itself is not read. Exceptions, such as FormatException from
        /// a non-numeric Velocidade, are logged and rethrown.
        /// </summary>
        public void imprimeCFe(CFe pCFe)
        {
            try
            {
                // Starts from success so that a failure result left by an earlier call does not
                // carry into this one.
                this.limpaRetorno();

                this.Log("ConfiguraTaxaSerial(" + this.Velocidade + ")");
                iRetorno = EPSON_ConfiguraTaxaSerial(Convert.ToInt32(this.Velocidade));
                // Rate and port failures are only logged, and the sequence still goes on to print.
                if (iRetorno != 1)
                {
                    this.Log("imprimeExtrato ConfiguraTaxaSerial != 1");
                }

                this.Log("FechaPorta()");

                // Closing before opening resets a port that an earlier call may have left open.
                // Its result is overwritten straight after.
                iRetorno = EPSON_FechaPorta();

                this.Log("IniciaPorta(" + Porta + ")");
                iRetorno = EPSON_IniciaPorta(this.Porta);
                if (iRetorno != 1)
                {
                    this.Log("imprimeExtrato IniciaPorta != 1");
                }

                this.Log("EPSON_SAT_Imprimir(\"" + Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml\", \"C\")");
                
                iRetorno = EPSON_SAT_Imprimir(Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml", "C");
                
                // A failed print closes the port and raises no exception; the caller sees the
                // outcome only through iRetorno.
                if (iRetorno != 1)
                {
                    EPSON_FechaPorta();
                    return;
                }


                this.Log("FechaPorta()");

                // On success iRetorno ends up holding the close result, not the print result.
                iRetorno = EPSON_FechaPorta();
            }
            catch (System.Exception ex)
            {
                this.Log("Erro em Epson.imprimeCFe(): " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the same sequence as the CFe overload, but prints the XML file named by pPath
        /// instead of the fixed backup file.
        /// </summary>
        private void imprimeCFe(string pPath)
        {
            try
            {
                this.limpaRetorno();

                this.Log("ConfiguraTaxaSerial(" + this.Velocidade + ")");
                iRetorno = EPSON_ConfiguraTaxaSerial(Convert.ToInt32(this.Velocidade));
                if (iRetorno != 1)
                {
                    this.Log("imprimeExtrato ConfiguraTaxaSerial != 1");
                }

                this.Log("FechaPorta()");

                iRetorno = EPSON_FechaPorta();

                this.Log("IniciaPorta(" + Porta + ")");
                iRetorno = EPSON_IniciaPorta(this.Porta);
                if (iRetorno != 1)
                {
                    this.Log("imprimeExtrato IniciaPorta != 1");
                }

                this.Log("EPSON_SAT_Imprimir(\"" + pPath + "\", \"C\")");
                iRetorno = EPSON_SAT_Imprimir(pPath, "C");
                if (iRetorno != 1)
                {
                    EPSON_FechaPorta();
                    return;
                }


                this.Log("FechaPorta()");

                iRetorno = EPSON_FechaPorta();
            }
            catch (System.Exception ex)
            {
                this.Log("Erro em Epson.imprimeCFe(): " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Prints a cancellation receipt from the fixed XmlDecodificado.xml file plus data from the
        /// sale's QR code. It has no try/catch, so exceptions reach the caller unlogged.
        /// </summary>
        public void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            string[] valoresQrCodeChaveConsulta = pQrCodeVenda.Split('|');
            // Keeps only the text after the last '|': for "a|b|c" the DLL receives "c". A string
            // without '|' is passed whole.
            pQrCodeVenda = valoresQrCodeChaveConsulta[valoresQrCodeChaveConsulta.GetUpperBound(0)];


            limpaRetorno();

            Log("ConfiguraTaxaSerial(" + this.Velocidade + ")");
            iRetorno = EPSON_ConfiguraTaxaSerial(Convert.ToInt32(this.Velocidade));
            if (iRetorno != 1)
            {
                Log("imprimeExtrato ConfiguraTaxaSerial != 1");
            }

            Log("FechaPorta()");

            iRetorno = EPSON_FechaPorta();

            Log("IniciaPorta(" + Porta + ")");
            iRetorno = EPSON_IniciaPorta(this.Porta);
            if (iRetorno != 1)
            {
                Log("imprimeExtrato IniciaPorta != 1");
            }

            Log("EPSON_SAT_Imprimir_Cancelamento(\"" + Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml\", pQrCode, \"0\")");
            iRetorno = EPSON_SAT_Imprimir_Cancelamento(Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml", pQrCodeVenda, "0");
            // A non-1 result closes the port and returns.
            if (iRetorno != 1)
            {
                EPSON_FechaPorta();
                return;
            }

            Log("FechaPorta()");

            iRetorno = EPSON_FechaPorta();
        }

        /// <summary>
        /// Sends the centred issuer header: the trade name when present, the legal name, two
        /// address lines, then CNPJ with optional IE and IM as one underlined full-width line.
        /// </summary>
        public void montaCabecalho(CFe pCFe)
        {
            string cab = "";

            ComandoTX(this.ligaCentraliza);
            if (pCFe.infCFe.emit.xFant != null)
            {
                this.ComandoTX(pCFe.infCFe.emit.xFant + "\r\n");
            }

            this.ComandoTX(pCFe.infCFe.emit.xNome + "\r\n");

            cab = cab + pCFe.infCFe.emit.enderEmit.xLgr + " " + pCFe.infCFe.emit.enderEmit.nro + " " + pCFe.infCFe.emit.enderEmit.xCpl + "\r\n";
            cab = cab + pCFe.infCFe.emit.enderEmit.xBairro + " " + pCFe.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFe.infCFe.ide.cUF.Trim()) + "\r\n";
            this.ComandoTX(cab);
            cab = "";
            // Convert.ToInt64 feeds the digits into the mask and restores leading zeros, so
            // 1234567000189 becomes 01.234.567/0001-89. Input with non-digits throws
            // FormatException.
            cab = "CNPJ " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFe.infCFe.emit.CNPJ));
            if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IE))
            {
                // IE is masked as four groups of three digits, while IM is printed trimmed and
                // without a mask.
                cab = cab + " IE " + String.Format(@"{0:000\.000\.000\.000}", Convert.ToInt64(pCFe.infCFe.emit.IE.Trim()));
            }
            if (!String.IsNullOrEmpty(pCFe.infCFe.emit.IM))
            {
                cab = cab + " IM " + pCFe.infCFe.emit.IM.Trim();
            }

            // This line is not condensed here, so sublinhaDivisao pads it to 50 columns.
            this.ComandoTX(sublinhaDivisao(cab, true) + "\r\n");

            this.ComandoTX(this.desligaCentraliza);


        }

        /// <summary>
        /// Builds the same header as montaCabecalho, except that the address and tax-ID lines are
        /// condensed.
        /// </summary>
        public void montaCabecalhoCanc(CFeCanc pCFeCanc)
        {
            string cab = "";

            ComandoTX(this.ligaCentraliza);
            if (pCFeCanc.infCFe.emit.xFant != null)
            {
                this.ComandoTX(pCFeCanc.infCFe.emit.xFant + "\r\n");
            }

            this.ComandoTX(pCFeCanc.infCFe.emit.xNome + "\r\n");

            cab = cab + pCFeCanc.infCFe.emit.enderEmit.xLgr + " " + pCFeCanc.infCFe.emit.enderEmit.nro + " " + pCFeCanc.infCFe.emit.enderEmit.xCpl + "\r\n";
            cab = cab + pCFeCanc.infCFe.emit.enderEmit.xBairro + " " + pCFeCanc.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFeCanc.infCFe.ide.cUF.Trim()) + "\r\n";
            this.ComandoTX(condensa(cab));
            cab = "";
            cab = "CNPJ " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFeCanc.infCFe.emit.CNPJ));
            if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IE))
            {
                cab = cab + " IE " + String.Format(@"{0:000\.000\.000\.000}", Convert.ToInt64(pCFeCanc.infCFe.emit.IE.Trim()));
            }
            if (!String.IsNullOrEmpty(pCFeCanc.infCFe.emit.IM))
            {
                cab = cab + " IM " + pCFeCanc.infCFe.emit.IM.Trim();
            }

            // The condensed-on sequence inside the text makes sublinhaDivisao pad the line to 64
            // columns.
            this.ComandoTX(sublinhaDivisao(condensa(cab), true) + "\r\n");

            this.ComandoTX(this.desligaCentraliza);

        }

        /// <summary>
        /// Sends the centred footer: SAT serial number, emission date and time, access key, its
        /// barcode and the QR code.
        /// </summary>
        public void montaRodape(CFe pCFe)
        {
            // dEmi (yyyyMMdd) and hEmi (HHmmss) must join into exactly 14 digits, otherwise
            // ParseExact throws FormatException.
            DateTime data = DateTime.ParseExact(pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            iRetorno = this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX("SAT No. " + this.negrito(pCFe.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(data.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
            this.ComandoTX("\r\n");
            // The Id without its "CFe" prefix is the access key. It is printed spaced by
            // Util.formataNumCFeEspacos and also passed to the barcode routine.
            this.ComandoTX(this.negrito(this.condensa(Util.formataNumCFeEspacos(pCFe.infCFe.Id.Replace("CFe", "")))));
            this.imprimeCodBarrasChaveCFe(pCFe.infCFe.Id.Replace("CFe", ""));
            string qrCode = "";
            // The QR payload has five '|'-separated fields: key, emission date-time, total, buyer
            // CPF and CNPJ joined together (an empty one adds nothing), and the signature.
            qrCode = pCFe.infCFe.Id.Replace("CFe", "") + "|" + pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi + "|" + pCFe.infCFe.total.vCFe + "|" + pCFe.infCFe.dest.CPF + pCFe.infCFe.dest.CNPJ + "|" + pCFe.infCFe.ide.assinaturaQRCODE;
            this.imprimeQrCodeCFe(qrCode);
            this.ComandoTX("\r\n");

            this.ComandoTX(this.desligaCentraliza);

        }

        /// <summary>
        /// Builds the footer from the cancellation's own data, laid out like montaRodape but under
        /// a title line.
        /// </summary>
        public void montaRodapeCanc(CFeCanc pCFeCanc)
        {
            DateTime data = DateTime.ParseExact(pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            iRetorno = this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("DADOS DO CUPOM FISCAL ELETRONICO DE CANCELAMENTO") + "\r\n");
            this.ComandoTX("\r\n");
            this.ComandoTX("SAT No. " + this.negrito(pCFeCanc.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(data.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
            this.ComandoTX("\r\n");
            this.ComandoTX(this.negrito(this.condensa(Util.formataNumCFeEspacos(pCFeCanc.infCFe.Id.Replace("CFe", "")))));
            this.imprimeCodBarrasChaveCFe(pCFeCanc.infCFe.Id.Replace("CFe", ""));
            string qrCode = "";
            qrCode = pCFeCanc.infCFe.Id.Replace("CFe", "") + "|" + pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi + "|" + pCFeCanc.infCFe.total.vCFe + "|" + pCFeCanc.infCFe.dest.CPF + pCFeCanc.infCFe.dest.CNPJ + "|" + pCFeCanc.infCFe.ide.assinaturaQRCODE;
            this.imprimeQrCodeCFe(qrCode);
            this.ComandoTX("\r\n");

            this.ComandoTX(this.desligaCentraliza);

        }

        /// <summary>
        /// Lays out the receipt body: title, buyer ID, one line per item with its adjustments,
        /// totals, payments, change, observations and the approximate tax value.
        /// </summary>
        public void montaCorpo(CFe pCFe)
        {
            // Switches the thread culture to en-US, and it stays set after this method returns.
            // Under it, Convert.ToDecimal reads '.' as the decimal point and {0:n} prints values
            // like 1,234.50.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

            ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("Extrato No. " + pCFe.infCFe.ide.nCFe) + "\r\n");
            this.ComandoTX(this.negrito(sublinhaDivisao("CUPOM FISCAL ELETRÔNICO - SAT", true)) + "\r\n");
            ComandoTX(this.desligaCentraliza);

            if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CPF))
            {
                this.ComandoTX(sublinhaDivisao("CPF/CNPJ do consumidor: " + String.Format(@"{0:000\.000\.000\-00}", Convert.ToInt64(pCFe.infCFe.dest.CPF)), false) + "\r\n");
            }
            if (!String.IsNullOrEmpty(pCFe.infCFe.dest.CNPJ))
            {
                this.ComandoTX(sublinhaDivisao("CPF/CNPJ do consumidor: " + String.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFe.infCFe.dest.CNPJ)), false) + "\r\n");
            }
            // The header row is padded to 67 condensed columns, the same width as
            // montaLinhaDivisora.
            this.ComandoTX(this.sublinha(this.condensa("#   COD   DESC   QTD   UN   VL UN R$   (VL TR R$)*   VL ITEM R$".PadRight(67, ' ')) + "\r\n"));
            foreach (det det in pCFe.infCFe.det)
            {
                string item = "";
                item = item + det.nItem + " ";
                item = item + det.prod.cProd + " ";
                item = item + det.prod.xProd + " ";
                item = item + det.prod.qCom + " ";
                item = item + det.prod.uCom + " X ";
                item = item + det.prod.vUnCom;
                item = item + "(" + det.imposto.vItem12741 + ")";
                string vVal = "";

                vVal = vVal + det.prod.vProd;
                // The value is right-aligned on 64 columns; if item plus value exceed 64, they are
                // joined unpadded.
                this.ComandoTX(condensa(item + new string(' ', Math.Max(0, 64 - (item.Length + vVal.Length))) + vVal + "\r\n"));
                // Adjustment lines pad to 63 because the sign takes one column, so label, padding,
                // sign and value add up to 64. An empty or zero value prints nothing. A label plus
                // value longer than 63 gives new string a negative count, which throws
                // ArgumentOutOfRangeException.
                if (!String.IsNullOrEmpty(det.prod.vDesc))
                    if (Convert.ToDecimal(det.prod.vDesc) > 0)
                        this.ComandoTX(this.condensa(String.Concat("desconto sobre item", new string(' ', (63 - ("desconto sobre item".Length + det.prod.vDesc.Length))), '-', det.prod.vDesc, "\r\n")));

                if (!String.IsNullOrEmpty(det.prod.vOutro))
                    if (Convert.ToDecimal(det.prod.vOutro) > 0)
                        this.ComandoTX(this.condensa(String.Concat("acrescimo sobre item", new string(' ', (63 - ("acrescimo sobre item".Length + det.prod.vOutro.Length))), '+', det.prod.vOutro, "\r\n")));

                if (!String.IsNullOrEmpty(det.prod.vRatDesc))
                    if (Convert.ToDecimal(det.prod.vRatDesc) > 0)
                        this.ComandoTX(this.condensa(String.Concat("rateio de desconto sobre subtotal", new string(' ', (63 - ("rateio de desconto sobre subtotal".Length + det.prod.vRatDesc.Length))), '-', det.prod.vRatDesc, "\r\n")));

                if (!String.IsNullOrEmpty(det.prod.vRatAcr))
                    if (Convert.ToDecimal(det.prod.vRatAcr) > 0)
                        this.ComandoTX(this.condensa(String.Concat("rateio de acrescimo sobre subtotal", new string(' ', (63 - ("rateio de acrescimo sobre subtotal".Length + det.prod.vRatAcr.Length))), '+', det.prod.vRatAcr, "\r\n")));
            }
            montaLinhaDivisora();

            // Totals right-align on 64 columns. The label here is 20 characters, so a value of
            // "10.00" gets 39 spaces.
            this.ComandoTX(this.condensa(String.Concat("Total bruto de itens", new string(' ', (64 - ("Total bruto de itens".Length + pCFe.infCFe.total.ICMSTot.vProd.Length))), pCFe.infCFe.total.ICMSTot.vProd, "\r\n")));
            decimal vDesc = 0;
            decimal vAcess = 0;
            decimal vDiv = 0;
            if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vDesc))
                if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc) > 0)
                    vDesc = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc);


            if (!String.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vOutro))
                if (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro) > 0)
                    vAcess = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro);

            // Computes the net item adjustment as extras minus discounts. For example, vOutro 2.00
            // and vDesc 5.00 give -3.00, and the line is skipped when the two cancel out.
            vDiv = vAcess - vDesc;

            if (vDiv != 0)
                this.ComandoTX(this.condensa(String.Concat("Total de descontos/acrescimos sobre item", new string(' ', (64 - ("Total de descontos/acrescimos sobre item".Length + String.Format("{0:n}", vDiv).Length))), String.Format("{0:n}", vDiv), "\r\n")));

            // DescAcrEntr is optional. The subtotal discount and surcharge lines print only when
            // it exists and the value is above zero.
            if (pCFe.infCFe.total.DescAcrEntr != null)
            {
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vDescSubtot))
                    if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vDescSubtot) > 0)
                        this.ComandoTX(this.condensa(String.Concat("Desconto sobre subtotal", new string(' ', (63 - ("Desconto sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vDescSubtot.Length))), '-', pCFe.infCFe.total.DescAcrEntr.vDescSubtot, "\r\n")));
                if (!String.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot))
                    if (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot) > 0)
                        this.ComandoTX(this.condensa(String.Concat("Acrescimo sobre subtotal", new string(' ', (63 - ("Acrescimo sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot.Length))), '+', pCFe.infCFe.total.DescAcrEntr.vAcresSubtot, "\r\n")));
                
            }

            // The total is bold and condensed, right-aligned on 64 columns.
            this.ComandoTX(this.negrito(this.condensa(String.Concat("TOTAL R$" + new string(' ', 64 - ("TOTAL R$".Length + pCFe.infCFe.total.vCFe.Length)), pCFe.infCFe.total.vCFe, "\r\n"))));
            this.ComandoTX("\r\n");

            foreach (MP pagto in pCFe.infCFe.pgto.MP)
            {
                // Each payment line shows the getNomeForma name on the left and vMP on the right,
                // across 64 columns.
                this.ComandoTX(this.condensa(String.Concat(pagto.getNomeForma() + new string(' ', (64 - (pagto.getNomeForma().Length + pagto.vMP.Length))), pagto.vMP, "\r\n")));
            }
            // The label "Troco R$ " is 9 characters, so 55 minus the change length brings the line
            // to 64.
            this.ComandoTX(this.condensa(String.Concat("Troco R$ " + new string(' ', 55 - pCFe.infCFe.pgto.vTroco.Length), pCFe.infCFe.pgto.vTroco, "\r\n")));

            // When there are observations, the last one is underlined and padded so it acts as the
            // divider. With an empty or null list, a plain divider is drawn instead.
            if (pCFe.infCFe.infAdic.obsFisco != null)
            {
                if (pCFe.infCFe.infAdic.obsFisco.Count > 0)
                {
                    int a = 0;
                    this.ComandoTX("\r\nObservações do fisco\r\n");
                    foreach (obsFisco obs in pCFe.infCFe.infAdic.obsFisco)
                    {
                        a++;
                        if (a == pCFe.infCFe.infAdic.obsFisco.Count)
                        {
                            this.ComandoTX(sublinhaDivisao(obs.xTexto, false) + "\r\n");
                        }
                        else
                        {
                            this.ComandoTX(obs.xTexto + "\r\n");
                        }
                    }
                }
                else
                {
                    montaLinhaDivisora();
                }
            }
            else
            {
                montaLinhaDivisora();
            }
            this.ComandoTX("Observações do contribuinte\r\n");
            this.ComandoTX(pCFe.infCFe.infAdic.infCpl + "\r\n");
            // Printed only when the sale carries the approximate tax value.
            if (!String.IsNullOrEmpty(pCFe.infCFe.total.vCFeLei12741))
            {
                // The 41-character label, the padding, "R$ " and the value add up to 64, which is
                // why the padding is 61 - (41 + value length).
                this.ComandoTX(this.condensa(String.Concat("Valor aproximado dos tributos deste cupom" + new string(' ', 61 - ("Valor aproximado dos tributos deste cupom".Length + pCFe.infCFe.total.vCFeLei12741.Length)), "R$ ", pCFe.infCFe.total.vCFeLei12741, "\r\n")));
                // The 31 characters plus 36 spaces span 67 columns, matching the divider.
                this.ComandoTX(this.sublinha(this.condensa("(Conforme Lei Fed. 12.741/2012)" + new string(' ', 36))) + "\r\n");
            }
        }

        /// <summary>
        /// Prints titles, buyer ID and total from the cancellation. It then prints the original
        /// sale's key, date, barcode and QR code, all taken from pQrCodeVenda.
        /// </summary>
        public void montaCorpoCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            // Sets pt-BR on the thread, and it remains set after return for later
            // culture-dependent code on this thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR", false);
            ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("Extrato No. " + pCFeCanc.infCFe.ide.nCFe) + "\r\n");
            this.ComandoTX(this.negrito("CUPOM FISCAL ELETRÔNICO - SAT") + "\r\n");
            this.ComandoTX(this.negrito(sublinhaDivisao("CANCELAMENTO", true)) + "\r\n");
            ComandoTX(this.desligaCentraliza);

            this.ComandoTX(this.negrito("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO") + "\r\n");
            this.ComandoTX("\r\n");
            if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CPF))
            {
                this.ComandoTX("CPF/CNPJ do consumidor: " + string.Format(@"{0:000\.000\.000\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CPF)) + "\r\n");
            }
            if (!String.IsNullOrEmpty(pCFeCanc.infCFe.dest.CNPJ))
            {
                this.ComandoTX("CPF/CNPJ do consumidor: " + string.Format(@"{0:00\.000\.000\/0000\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CNPJ)) + "\r\n");
            }
            this.ComandoTX(this.negrito("TOTAL: R$ ") + pCFeCanc.infCFe.total.vCFe + "\r\n");
            this.ComandoTX("\r\n");
            // A scratch CFe holds only the sale's key and date taken from the QR string.
            // pQrCodeVenda must have at least two fields, the second starting with 14 digits as
            // yyyyMMddHHmmss, or Substring or ParseExact throws.
            CFe lCFe = new CFe();
            string[] valoresQrCodeChaveConsulta = pQrCodeVenda.Split('|');
            lCFe.infCFe.Id = "CFe" + valoresQrCodeChaveConsulta[0];
            lCFe.infCFe.ide.dEmi = valoresQrCodeChaveConsulta[1].Substring(0, 8);
            lCFe.infCFe.ide.hEmi = valoresQrCodeChaveConsulta[1].Substring(8, 6);
            DateTime data = DateTime.ParseExact(lCFe.infCFe.ide.dEmi + lCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            iRetorno = this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX("SAT No. " + this.negrito(pCFeCanc.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(data.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
            this.ComandoTX("\r\n");
            this.ComandoTX(this.negrito(this.condensa(Util.formataNumCFeEspacos(lCFe.infCFe.Id.Replace("CFe", "")))));
            this.imprimeCodBarrasChaveCFe(lCFe.infCFe.Id.Replace("CFe", ""));
            // The whole QR string is printed here, whereas imprimeCFeCanc passes only its last
            // field to the DLL.
            this.imprimeQrCodeCFe(pQrCodeVenda);

            this.montaLinhaDivisora();
            ComandoTX(this.desligaCentraliza);
        }

        /// <summary>
        /// Serves as the separator between body sections, and montaCorpo draws it when there are no
        /// fiscal observations.
        /// </summary>
        public void montaLinhaDivisora()
        {
            // The rule is 67 condensed spaces, underlined.
            this.ComandoTX(this.ligaSublinhado + this.condensa(new string(' ', 67)) + this.desligaSublinhado + "\r\n");
        }

        /// <summary>
        /// Sets success before a print sequence, and each later DLL result overwrites it.
        /// </summary>
        public void limpaRetorno()
        {
            this.iRetorno = 1;
        }

        /// <summary>
        /// Prints through EPSON_ImprimeTextoTag using rate, open, print and close, but with no
        /// close before opening and without touching iRetorno. Rate and port failures are only
        /// logged, and a print failure just closes the port and returns.
        /// </summary>
        public void imprimeTexto(string pTexto)
        {

            try
            {
                if (EPSON_ConfiguraTaxaSerial(Convert.ToInt32(this.Velocidade)) != 1)
                {
                    Log("traduzTxtImpressao ConfiguraTaxaSerial != 1");
                }

                if (EPSON_IniciaPorta(this.Porta) != 1)
                {
                    Log("traduzTxtImpressao IniciaPorta != 1");
                }

                // A failed print closes the port and returns.
                if (EPSON_ImprimeTextoTag(pTexto) != 1)
                {
                    EPSON_FechaPorta();
                    return;
                }

                EPSON_FechaPorta();
            }
            catch (Exception ex)
            {
                Log("traduzTxtImpressao -> Erro: " + ex.Message.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Reads the whole file before touching the port, so a missing file throws before any DLL
        /// call. Each line then gets its own EPSON_ImprimeTextoTag call, stopping at the first
        /// failure.
        /// </summary>
        public void imprimeTextoArquivo(string pPathArquivo)
        {
            string line = null;
            ArrayList linhas = new ArrayList();
            try
            {

                using (StreamReader reader = File.OpenText(pPathArquivo))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        linhas.Add(line);
                    }
                }

                // This local iRetorno hides the property, so this method never changes the
                // property.
                int iRetorno = EPSON_ConfiguraTaxaSerial(Convert.ToInt32(this.Velocidade));
                if (iRetorno != 1)
                {
                    Log("traduzTxtImpressao ConfiguraTaxaSerial != 1");
                }

                iRetorno = EPSON_IniciaPorta(this.Porta);
                if (iRetorno != 1)
                {
                    Log("traduzTxtImpressao IniciaPorta != 1");
                }

                for (int i = 0; i < linhas.Count; i++)
                {
                    iRetorno = EPSON_ImprimeTextoTag(linhas[i].ToString());
                    if (iRetorno != 1)
                    {
                        Log("traduzTxtImpressao: erro ao imprimir linha \"" + linhas[i].ToString() + "\"");
                        EPSON_FechaPorta();
                        return;
                    }

                }
                // Reached holding the last print result, or IniciaPorta's result when the file had
                // no lines.
                if (iRetorno != 1)
                {
                    return;
                }

                iRetorno = EPSON_FechaPorta();
                Log("Leu arquivo " + pPathArquivo + " e enviou impressão.");
            }
            catch (Exception ex)
            {
                // Closes the port on any exception, including a read failure that happens before
                // the port was opened.
                EPSON_FechaPorta();
                Log("traduzTxtImpressao -> Erro: " + ex.Message.ToString());
                throw ex;
            }
        }
    }
}
