/*
 * Prints SAT fiscal receipt extracts (CFe) and their cancellations through a native printer
 * library, and also prints free text or a text file. Each print method sets the serial baud from
 * Velocidade, opens the port named by Porta, makes its native print call or calls, then closes the
 * port. Where a result is checked, only 1 counts as success: setup failures are only logged, and a
 * failed print call closes the port and returns early. Separately, the monta* methods compose
 * receipt sections and send each piece through ComandoTX. They build that text from helpers that
 * bracket it with paired on/off escape codes and pad it to fixed column widths. The body methods
 * change the current thread's culture, and that setting stays in effect after they return.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;

namespace SATLib
{
    public partial class Elgin : IImpressora
    {
        /// <summary>
        /// Entry points of the native printer library, called with the stdcall convention; each
        /// returns an Int32 status.
        /// </summary>
        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 EPSON_SAT_Imprimir(String szXML, String szTipo);

        /// <summary>
        /// Takes the path of the cancellation XML, the QR code text of the sale being cancelled and
        /// a third string, which imprimeCFeCanc passes as "0".
        /// </summary>
        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 EPSON_SAT_Imprimir_Cancelamento(String szXML, String szQRCodeVenda, String szTeste);

        /// <summary>
        /// Receives the baud rate parsed from Velocidade; every print method calls it before
        /// opening the port.
        /// </summary>
        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 ConfiguraTaxaSerial(Int32 dwTaxa);

        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 IniciaPorta(String pszPorta);

        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 FechaPorta();

        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 AcionaGuilhotina(Int32 dwTipoCorte);

        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 ImprimeTexto(String pszTexto);

        /// <summary>
        /// The tagged-text call used by imprimeTexto and imprimeTextoArquivo; each call sends one
        /// string.
        /// </summary>
        [DllImport("InterfaceEpsonNF.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 ImprimeTextoTag(String pszTexto);


        /// <summary>
        /// Result of the last driver call made by the CFe print methods; limpaRetorno resets it to
        /// 1 at their start, and montaRodape and montaCorpoCanc also store ComandoTX's result here.
        /// </summary>
        public int iRetorno { get; set; }
        /// <summary>
        /// Line widths read only by sublinhaDivisao: 50 for normal text, 64 when the text holds the
        /// condensed-on code. The body and footer code uses the literal widths 64 and 67 instead,
        /// and the name-only constructor leaves both at 0.
        /// </summary>
        public int NumColunasNormal { get; set; }
        public int NumColunasCondensado { get; set; }
        /// <summary>
        /// Velocidade is parsed with Convert.ToInt32 on every print, so a non-numeric value throws
        /// FormatException before the port is opened, while null parses as 0.
        /// </summary>
        public string Porta { get; set; }
        public string Velocidade { get; set; }
        public string NomeImpressora { get; set; }

        public string ligaCentraliza { get { return "\u001B" + "a" + "\u0001"; } }
        public string desligaCentraliza { get { return "\u001B" + "a" + "\u0000"; } }
        public string ligaSublinhado { get { return "\u001B" + "-" + "\u0001"; } }
        public string desligaSublinhado { get { return "\u001B" + "-" + "\u0000"; } }
        public string ligaNegrito { get { return "\u001B" + "E"; } }
        public string desligaNegrito { get { return "\u001B" + "F"; } }
        public string ligaCondensado { get { return "\u001B" + "\u000F"; } }
        public string desligaCondensado { get { return "\u001B" + "\u0012"; } }

        /// <summary>
        /// Sets the column widths and the serial settings read by every print method.
        /// </summary>
        public Elgin(string pPorta, string pVelocidade)
        {
            NumColunasNormal = 50;
            NumColunasCondensado = 64;
            Porta = pPorta;
            Velocidade = pVelocidade;
        }

        /// <summary>
        /// Sets only NomeImpressora, leaving Porta and Velocidade null and both widths 0; with
        /// widths 0, sublinhaDivisao adds no padding, and print calls parse the null Velocidade as
        /// baud 0.
        /// </summary>
        public Elgin(string pNome)
        {
            NomeImpressora = pNome;
        }

        /// <summary>
        /// Brackets text with ligaNegrito and desligaNegrito; centraliza, sublinha and condensa
        /// follow the same on-text-off pattern, so their results nest, as in negrito(condensa(x)).
        /// </summary>
        public String negrito(String pTexto)
        {
            return this.ligaNegrito + pTexto + this.desligaNegrito;
        }

        public String centraliza(String pTexto)
        {
            return this.ligaCentraliza + pTexto + this.desligaCentraliza;
        }

        public String sublinha(String pTexto)
        {
            return this.ligaSublinhado + pTexto + this.desligaSublinhado;
        }

        /// <summary>
        /// Pads text with spaces to a full line width and underlines it, giving the underlined line
        /// that closes a section. The width is measured on the visible text from limpaEspecial, so
        /// embedded escape codes don't count toward it, though line breaks inside the text do.
        /// </summary>
        public String sublinhaDivisao(String pTexto, bool pCentraliza = true)
        {
            // remove caracteres escondidos de negrito, centraliza, etc
            int tam = limpaEspecial(pTexto).Length;
            int numColunas = NumColunasNormal;
            int resto = 0;
            // Text that already carries the condensed-on code is measured against the wider
            // condensed width.
            if (pTexto.Contains(ligaCondensado))
            {
                numColunas = NumColunasCondensado;
            }
            // Visible text longer than the line gets no padding.
            numColunas = Math.Max(0, numColunas - tam);
            // An odd leftover goes to the right side. With width 50 and visible text "ABC": 50 − 3
            // = 47, so 23 spaces go left and 23 + 1 = 24 go right.
            resto = numColunas % 2;
            if (pCentraliza)
            {
                pTexto = new String(' ', numColunas / 2) + pTexto + new String(' ', (numColunas / 2) + resto);
            } else {
                // Left-aligned: all padding goes after the text, as for the consumer id lines and
                // the last fiscal note.
                pTexto = pTexto + new String(' ', numColunas);
            }
            return this.ligaSublinhado + pTexto + this.desligaSublinhado;
        }

        /// <summary>
        /// Returns the text with all occurrences of each of the eight escape codes removed; every
        /// other character is kept. sublinhaDivisao uses the result only for its length.
        /// </summary>
        public String limpaEspecial(String pTexto)
        {
            // remove caracteres escondidos de negrito, centraliza, etc
            pTexto = pTexto.Replace(ligaCondensado, "");
            pTexto = pTexto.Replace(ligaNegrito, "");
            pTexto = pTexto.Replace(ligaSublinhado, "");
            pTexto = pTexto.Replace(ligaCentraliza, "");
            pTexto = pTexto.Replace(desligaCondensado, "");
            pTexto = pTexto.Replace(desligaNegrito, "");
            pTexto = pTexto.Replace(desligaSublinhado, "");
            pTexto = pTexto.Replace(desligaCentraliza, "");
            return pTexto;
        }

        public String condensa(String pTexto)
        {
            return this.ligaCondensado + pTexto + this.desligaCondensado;
        }

        /// <summary>
        /// Every monta* method routes each composed piece of receipt text through here; for any
        /// input it returns 0.
        /// </summary>
        public int ComandoTX(string pComando)
        {
            return 0;
        }



        /// <summary>
        /// All logging in the class goes through Util.Log.
        /// </summary>
        private void Log(string pLog)
        {
            Util.Log(pLog);
        }

        /// <summary>
        /// Public entry that prints the receipt XML file at the given path through the private
        /// overload.
        /// </summary>
        public void imprimeCFePorPathXML(string pPath)
        {
            imprimeCFe(pPath);
        }

        /// <summary>
        /// Prints the receipt the native library reads from the decoded XML file in the configured
        /// backup directory. Order: reset iRetorno, set baud, close and reopen the port, print,
        /// close. A failed print closes the port and returns without logging; any exception is
        /// logged and rethrown to the caller.
        /// </summary>
        public void imprimeCFe(CFe pCFe)
        {
            try
            {
                limpaRetorno();
                
                Log("ConfiguraTaxaSerial(" + Velocidade + ")");
                iRetorno = ConfiguraTaxaSerial(Convert.ToInt32(Velocidade));
                if (iRetorno != 1)
                {
                    Log("imprimeExtrato ConfiguraTaxaSerial != 1");
                };
                
                Log("FechaPorta()");
                // Closes the port before opening it, so the open starts from a closed port; the
                // close result is overwritten without being checked.
                iRetorno = FechaPorta();
                
                Log("IniciaPorta(" + Porta + ")");
                iRetorno = IniciaPorta(Porta);
                if (iRetorno != 1)
                {
                    Log("imprimeExtrato IniciaPorta != 1");
                };

                Log("EPSON_SAT_Imprimir(\"" + Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml\", \"C\")");
                // The file name is appended directly to DiretorioBackupXmlCFe, so that setting has
                // to end with a path separator for the path to point inside the directory.
                iRetorno = EPSON_SAT_Imprimir(Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml", "C");
                // When the driver reports failure, the port is closed and the method returns.
                if (iRetorno != 1)
                {
                    FechaPorta();
                    return;
                }

                Log("FechaPorta()");
                iRetorno = FechaPorta();

            }
            catch (System.Exception erro)
            {
                Log("Erro em Epson.imprimeCFe(): " + erro.Message);
                throw erro;
            }
        }


        /// <summary>
        /// Same sequence as the CFe overload, but prints the XML file at pPath instead of the
        /// backup-directory file.
        /// </summary>
        private void imprimeCFe(string pPath)
        {
            try
            {
                limpaRetorno();
                
                Log("ConfiguraTaxaSerial(" + Velocidade + ")");
                iRetorno = ConfiguraTaxaSerial(Convert.ToInt32(Velocidade));
                if (iRetorno != 1)
                {
                    Log("imprimeExtrato ConfiguraTaxaSerial != 1");
                };
                
                Log("FechaPorta()");
                iRetorno = FechaPorta();
                
                Log("IniciaPorta(" + Porta + ")");
                iRetorno = IniciaPorta(Porta);
                if (iRetorno != 1)
                {
                    Log("imprimeExtrato IniciaPorta != 1");
                };

                Log("EPSON_SAT_Imprimir(\"" + pPath + "\", \"C\")");
                iRetorno = EPSON_SAT_Imprimir(pPath, "C");
                if (iRetorno != 1)
                {
                    FechaPorta();
                    return;
                }

                Log("FechaPorta()");
                iRetorno = FechaPorta();

            }
            catch (System.Exception erro)
            {
                Log("Erro em Epson.imprimeCFe(): " + erro.Message);
                throw erro;
            }
        }

        /// <summary>
        /// Prints a cancellation extract from the decoded XML file in the backup directory, passing
        /// the last '|' field of the sale's QR code. It has no try/catch, so parse or call
        /// exceptions reach the caller unlogged.
        /// </summary>
        public void imprimeCFeCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            string[] vet = pQrCodeVenda.Split('|');
            // GetUpperBound(0) is the last index, so "A|B|C|D|E" leaves "E", the signature field
            // in the layout montaRodape builds; text with no '|' is kept whole.
            pQrCodeVenda = vet[vet.GetUpperBound(0)];

            limpaRetorno();
            
            Log("ConfiguraTaxaSerial(" + Velocidade + ")");
            iRetorno = ConfiguraTaxaSerial(Convert.ToInt32(Velocidade));
            if (iRetorno != 1)
            {
                Log("imprimeExtrato ConfiguraTaxaSerial != 1");
            };
            
            Log("FechaPorta()");
            iRetorno = FechaPorta();
            
            Log("IniciaPorta(" + Porta + ")");
            iRetorno = IniciaPorta(Porta);
            if (iRetorno != 1)
            {
                Log("imprimeExtrato IniciaPorta != 1");
            };
            
            Log("EPSON_SAT_Imprimir_Cancelamento(\"" + Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml\", pQrCode, \"0\")");
            iRetorno = EPSON_SAT_Imprimir_Cancelamento(Util._SatCfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml", pQrCodeVenda, "0");
            if (iRetorno != 1)
            {
                FechaPorta();
                return;
            }

            Log("FechaPorta()");
            iRetorno = FechaPorta();
        }

        /// <summary>
        /// Composes the centered header: trade name when present, company name, two address lines,
        /// then an underlined line with the formatted CNPJ and, when present, IE and IM. Centering
        /// is switched on first and off last, so everything sent between them inherits it.
        /// </summary>
        public void montaCabecalho(CFe pCFe)
        {
            string TextoTemp = "";
            this.ComandoTX(this.ligaCentraliza);
            // Only null skips the trade name, so an empty one still emits a blank line; IE and IM
            // below are skipped on null or empty.
            if (pCFe.infCFe.emit.xFant != null)
            {
                this.ComandoTX(pCFe.infCFe.emit.xFant + "\r\n");
            }
            this.ComandoTX(pCFe.infCFe.emit.xNome + "\r\n");
            TextoTemp = TextoTemp + pCFe.infCFe.emit.enderEmit.xLgr + " " + pCFe.infCFe.emit.enderEmit.nro + " " + pCFe.infCFe.emit.enderEmit.xCpl + "\r\n";
            // The state part comes from Util.UFIbge applied to the trimmed state code of the ide
            // section.
            TextoTemp = TextoTemp + pCFe.infCFe.emit.enderEmit.xBairro + " " + pCFe.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFe.infCFe.ide.cUF.Trim()) + "\r\n";
            this.ComandoTX(TextoTemp);
            TextoTemp = "";
            // Convert.ToInt64 drops leading zeros and the custom format re-pads to 14 digits with
            // separators, so "01234567000190" prints as "01.234.567/0001-90". A CNPJ with
            // non-digit characters throws FormatException.
            TextoTemp = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFe.infCFe.emit.CNPJ));
            if (!string.IsNullOrEmpty(pCFe.infCFe.emit.IE))
            {
                TextoTemp = TextoTemp + " IE " + string.Format("{0:000\\.000\\.000\\.000}", Convert.ToInt64(pCFe.infCFe.emit.IE.Trim()));
            }
            if (!string.IsNullOrEmpty(pCFe.infCFe.emit.IM))
            {
                TextoTemp = TextoTemp + " IM " + pCFe.infCFe.emit.IM.Trim();
            }
            // The identification line is padded to the 50-column normal width and stays centered
            // inside its padding.
            this.ComandoTX(sublinhaDivisao(TextoTemp) + "\r\n");
            this.ComandoTX(this.desligaCentraliza);
        }

        /// <summary>
        /// Same layout as montaCabecalho, but the address lines and the identification line are
        /// condensed.
        /// </summary>
        public void montaCabecalhoCanc(CFeCanc pCFeCanc)
        {
            string TextoTemp = "";
            this.ComandoTX(this.ligaCentraliza);
            if (pCFeCanc.infCFe.emit.xFant != null)
            {
                this.ComandoTX(pCFeCanc.infCFe.emit.xFant + "\r\n");
            }
            this.ComandoTX(pCFeCanc.infCFe.emit.xNome + "\r\n");
            TextoTemp = TextoTemp + pCFeCanc.infCFe.emit.enderEmit.xLgr + " " + pCFeCanc.infCFe.emit.enderEmit.nro + " " + pCFeCanc.infCFe.emit.enderEmit.xCpl + "\r\n";
            TextoTemp = TextoTemp + pCFeCanc.infCFe.emit.enderEmit.xBairro + " " + pCFeCanc.infCFe.emit.enderEmit.xMun + " " + Util.UFIbge(pCFeCanc.infCFe.ide.cUF.Trim()) + "\r\n";
            this.ComandoTX(condensa(TextoTemp));
            TextoTemp = "";
            TextoTemp = "CNPJ " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.emit.CNPJ));
            if (!string.IsNullOrEmpty(pCFeCanc.infCFe.emit.IE))
            {
                TextoTemp = TextoTemp + " IE " + string.Format("{0:000\\.000\\.000\\.000}", Convert.ToInt64(pCFeCanc.infCFe.emit.IE.Trim()));
            }
            if (!string.IsNullOrEmpty(pCFeCanc.infCFe.emit.IM))
            {
                TextoTemp = TextoTemp + " IM " + pCFeCanc.infCFe.emit.IM.Trim();
            }
            // Condensing first makes sublinhaDivisao pad to the 64-column condensed width instead
            // of 50.
            this.ComandoTX(sublinhaDivisao(condensa(TextoTemp)) + "\r\n");
            this.ComandoTX(this.desligaCentraliza);
        }

        /// <summary>
        /// Composes the centered footer: SAT serial in bold, emission date and time, the spaced-out
        /// access key, its barcode and the QR code.
        /// </summary>
        public void montaRodape(CFe pCFe)
        {
            // dEmi and hEmi are joined and parsed as yyyyMMddHHmmss with the invariant culture, so
            // they must be 8 and 6 digits; anything else throws FormatException.
            DateTime dataEmissao = System.DateTime.ParseExact(pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            this.iRetorno = this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX("SAT No. " + this.negrito(pCFe.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(dataEmissao.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
            this.ComandoTX("\r\n");
            // Id without its "CFe" text is the access key; Replace removes every occurrence, not
            // only a prefix.
            this.ComandoTX(this.negrito(this.condensa(Util.formataNumCFeEspacos(pCFe.infCFe.Id.Replace("CFe", "")))));
            this.imprimeCodBarrasChaveCFe(pCFe.infCFe.Id.Replace("CFe", ""));
            string qrCode = "";
            // Five '|' fields: key, dEmi+hEmi, vCFe, consumer CPF and CNPJ joined (a null part
            // adds nothing), and the QR signature. montaCorpoCanc reads the first two fields and
            // imprimeCFeCanc the last of a sale QR string by these positions.
            qrCode = pCFe.infCFe.Id.Replace("CFe", "") + "|" + pCFe.infCFe.ide.dEmi + pCFe.infCFe.ide.hEmi + "|" + pCFe.infCFe.total.vCFe + "|" + pCFe.infCFe.dest.CPF + pCFe.infCFe.dest.CNPJ + "|" + pCFe.infCFe.ide.assinaturaQRCODE;
            this.imprimeQrCodeCFe(qrCode);
            this.ComandoTX("\r\n");
            this.ComandoTX(this.desligaCentraliza);
        }

        /// <summary>
        /// Cancellation footer: a bold title, then the same serial, date, key, barcode and QR
        /// sequence as montaRodape, built from the cancellation's own data.
        /// </summary>
        public void montaRodapeCanc(CFeCanc pCFeCanc)
        {
            DateTime dataEmissao = System.DateTime.ParseExact(pCFeCanc.infCFe.ide.dEmi + pCFeCanc.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            this.iRetorno = this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("DADOS DO CUPOM FISCAL ELETRONICO DE CANCELAMENTO")  + "\r\n");
            this.ComandoTX("\r\n");
            this.ComandoTX("SAT No. " + this.negrito(pCFeCanc.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(dataEmissao.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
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
        /// Composes the sale body: title, consumer id, item table, totals, payments, change, fiscal
        /// and taxpayer notes and the approximate-tax line. Amount lines are right-aligned to 64
        /// condensed columns by filling the gap between label and value with spaces.
        /// </summary>
        public void montaCorpo(CFe pCFe)
        {
            // en-US makes Convert.ToDecimal read "." as the decimal point in the XML amounts and
            // {0:n} format with it too. The setting stays on the thread after return;
            // montaCorpoCanc sets pt-BR instead.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
            this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("Extrato No. " + pCFe.infCFe.ide.nCFe) + "\r\n");
            this.ComandoTX(this.negrito(sublinhaDivisao("CUPOM FISCAL ELETRÔNICO - SAT")) + "\r\n");
            this.ComandoTX(this.desligaCentraliza);
            if (!string.IsNullOrEmpty(pCFe.infCFe.dest.CPF))
            {
                this.ComandoTX(sublinhaDivisao("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", Convert.ToInt64(pCFe.infCFe.dest.CPF)), false) + "\r\n");
            }
            if (!string.IsNullOrEmpty(pCFe.infCFe.dest.CNPJ))
            {
                this.ComandoTX(sublinhaDivisao("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFe.infCFe.dest.CNPJ)), false) + "\r\n");
            }
            // The column header is padded to 67 characters, the same width as the divider rule.
            this.ComandoTX(this.sublinha(this.condensa("#   COD   DESC   QTD   UN   VL UN R$   (VL TR R$)*   VL ITEM R$".PadRight(67, ' ')) + "\r\n"));
            foreach (det item in pCFe.infCFe.det)
            {
                string lcTemp = "";
                // Item fields are joined by single spaces: number, code, description, quantity,
                // unit " X " unit price, then vItem12741 in parentheses; vProd is kept apart to be
                // right-aligned.
                lcTemp = lcTemp + item.nItem + " ";
                lcTemp = lcTemp + item.prod.cProd + " ";
                lcTemp = lcTemp + item.prod.xProd + " ";
                lcTemp = lcTemp + item.prod.qCom + " ";
                lcTemp = lcTemp + item.prod.uCom + " X ";
                lcTemp = lcTemp + item.prod.vUnCom;
                lcTemp = lcTemp + "(" + item.imposto.vItem12741 + ")";
                string lcTemp2 = "";
                lcTemp2 = lcTemp2 + item.prod.vProd;
                // Item lines are right-aligned to 64 condensed columns. If lcTemp is 40 characters
                // and vProd is "12.50", there are 64 − 45 = 19 spaces between them. A line that
                // doesn't fit is joined unpadded.
                this.ComandoTX(this.condensa(lcTemp + new string(' ', Math.Max(0, 64 - (lcTemp.Length + lcTemp2.Length))) + lcTemp2 + "\r\n"));
                // Each adjustment line appears only for a nonempty value above zero, parsed with
                // the culture set above.
                if ((!string.IsNullOrEmpty(item.prod.vDesc)) && (Convert.ToDecimal(item.prod.vDesc) > 0))
                {
                    // The +1 reserves a column for the sign. With vDesc "1.00": 64 − (19 + 4 + 1)
                    // = 40 spaces, then "-1.00", 64 in all. These lines aren't clamped, so label
                    // plus value over 64 columns makes new string throw
                    // ArgumentOutOfRangeException.
                    this.ComandoTX(this.condensa("desconto sobre item" + new string(' ', 64 - (("desconto sobre item".Length + item.prod.vDesc.Length) + 1)) + "-" + item.prod.vDesc + "\r\n"));
                }
                if ((!string.IsNullOrEmpty(item.prod.vOutro)) && (Convert.ToDecimal(item.prod.vOutro) > 0))
                {
                    this.ComandoTX(this.condensa("acrescimo sobre item" + new string(' ', 64 - (("acrescimo sobre item".Length + item.prod.vOutro.Length) + 1)) + "+" + item.prod.vOutro + "\r\n"));
                }
                if ((!string.IsNullOrEmpty(item.prod.vRatDesc)) && (Convert.ToDecimal(item.prod.vRatDesc) > 0))
                {
                    this.ComandoTX(this.condensa("rateio de desconto sobre subtotal" + new string(' ', 64 - (("rateio de desconto sobre subtotal".Length + item.prod.vRatDesc.Length) + 1)) + "-" + item.prod.vRatDesc + "\r\n"));
                }
                if ((!string.IsNullOrEmpty(item.prod.vRatAcr)) && (Convert.ToDecimal(item.prod.vRatAcr) > 0))
                {
                    this.ComandoTX(this.condensa("rateio de acrescimo sobre subtotal" + new string(' ', 64 - (("rateio de acrescimo sobre subtotal".Length + item.prod.vRatAcr.Length) + 1)) + "+" + item.prod.vRatAcr + "\r\n"));
                }
            }
            this.montaLinhaDivisora();
            // The 20-character label, the gap and vProd fill exactly 64 columns.
            this.ComandoTX(this.condensa("Total bruto de itens" + new string(' ', 64 - ("Total bruto de itens".Length + pCFe.infCFe.total.ICMSTot.vProd.Length)) + pCFe.infCFe.total.ICMSTot.vProd + "\r\n"));

            decimal TempDesconto = 0;
            decimal TempAcrescimo = 0;
            decimal TempRatDesc = 0;
            if ((!string.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vDesc)) && (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc) > 0))
            {
                TempDesconto = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vDesc);

            }
            if ((!string.IsNullOrEmpty(pCFe.infCFe.total.ICMSTot.vOutro)) && (Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro) > 0))
            {
                TempAcrescimo = Convert.ToDecimal(pCFe.infCFe.total.ICMSTot.vOutro);
            }
            
            // Net item adjustment is vOutro minus vDesc from ICMSTot, each counted only when
            // positive: vDesc "2.00" and vOutro "0.50" give −1.50, printed "-1.50"; a zero net
            // skips the line.
            TempRatDesc = TempAcrescimo - TempDesconto;
            if (TempRatDesc != 0)
            {
                // The formatted text is measured for the padding, so thousands separators and the
                // minus sign count toward the 64 columns.
                this.ComandoTX(this.condensa("Total de descontos/acrescimos sobre item" + new string(' ', 64 - ("Total de descontos/acrescimos sobre item".Length + string.Format("{0:n}", TempRatDesc).Length)) + string.Format("{0:n}", TempRatDesc) + "\r\n"));
            }

            // Subtotal adjustments exist only when DescAcrEntr is present; each is printed with
            // its sign like the item adjustments.
            if (pCFe.infCFe.total.DescAcrEntr != null)
            {
                if ((!string.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vDescSubtot)) && (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vDescSubtot) > 0))
                {
                    this.ComandoTX((this.condensa("Desconto sobre subtotal" + new string(' ', 64 - (("Desconto sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vDescSubtot.Length) + 1)) + "-" + pCFe.infCFe.total.DescAcrEntr.vDescSubtot + "\r\n")));
                }
                if ((!string.IsNullOrEmpty(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot)) && (Convert.ToDecimal(pCFe.infCFe.total.DescAcrEntr.vAcresSubtot) > 0))
                {
                    this.ComandoTX((this.condensa("Acrescimo sobre subtotal" + new string(' ', 64 - (("Acrescimo sobre subtotal".Length + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot.Length) + 1)) + "+" + pCFe.infCFe.total.DescAcrEntr.vAcresSubtot + "\r\n")));
                }
            }

            this.ComandoTX(this.negrito(this.condensa("TOTAL R$" + new string(' ', 64 - ("TOTAL R$".Length + pCFe.infCFe.total.vCFe.Length)) + pCFe.infCFe.total.vCFe + "\r\n")));
            this.ComandoTX("\r\n");
            foreach (MP pagto in pCFe.infCFe.pgto.MP)
            {
                // One line per payment, with the name from getNomeForma and the amount vMP.
                this.ComandoTX(this.condensa(pagto.getNomeForma() + new string(' ', 64 - (pagto.getNomeForma().Length + pagto.vMP.Length)) + pagto.vMP + "\r\n"));
            }
            // 9 is the length of "Troco R$ " including its trailing space.
            this.ComandoTX(this.condensa("Troco R$ " + new string(' ', 64 - (9 + pCFe.infCFe.pgto.vTroco.Length)) + pCFe.infCFe.pgto.vTroco + "\r\n"));
            // A nonempty list of fiscal notes is printed under a heading; otherwise a divider rule
            // takes its place, so either way an underlined line precedes the taxpayer notes.
            if ((pCFe.infCFe.infAdic.obsFisco != null) && (pCFe.infCFe.infAdic.obsFisco.Count > 0))
            {
                int TempItem = 0;
                this.ComandoTX("\r\nObservações do fisco\r\n");
                foreach (obsFisco obs in pCFe.infCFe.infAdic.obsFisco)
                {
                    TempItem++;
                    // Only the last note goes through sublinhaDivisao, right-padded to the normal
                    // width, so it doubles as the closing underline.
                    if (TempItem == pCFe.infCFe.infAdic.obsFisco.Count)
                    {
                        this.ComandoTX(this.sublinhaDivisao(obs.xTexto,false) + "\r\n");
                    }
                    else
                    {
                        this.ComandoTX(obs.xTexto + "\r\n");
                    }
                }
            }
            else {
                this.montaLinhaDivisora();
            }
            this.ComandoTX("Observações do contribuinte\r\n");
            // infCpl is printed as is; a null value prints only the line break.
            this.ComandoTX(pCFe.infCFe.infAdic.infCpl + "\r\n");
            // Printed only when the sale carries the approximate tax value.
            if (!String.IsNullOrEmpty(pCFe.infCFe.total.vCFeLei12741))
            {
                // The +3 reserves room for "R$ " before the value.
                this.ComandoTX(this.condensa("Valor aproximado dos tributos deste cupom" + new string(' ', 64 - (("Valor aproximado dos tributos deste cupom".Length + pCFe.infCFe.total.vCFeLei12741.Length) + 3)) + "R$ " + pCFe.infCFe.total.vCFeLei12741 + "\r\n"));
                // The 31-character legal note plus 36 spaces fills 67 columns, matching the
                // divider rule.
                this.ComandoTX(this.sublinha(this.condensa("(Conforme Lei Fed. 12.741/2012)" + new string(' ', 36))) + "\r\n");
            }
        }

        /// <summary>
        /// Composes a cancellation body from the cancellation's titles, consumer id and total, then
        /// the cancelled sale's serial line, date, key, barcode and QR rebuilt from pQrCodeVenda.
        /// That text needs at least two '|' fields with a second of 14 or more characters, or
        /// indexing or Substring throws.
        /// </summary>
        public void montaCorpoCanc(CFeCanc pCFeCanc, string pQrCodeVenda)
        {
            // pt-BR stays on the thread after return and replaces the en-US set by montaCorpo;
            // amounts here are printed as text without being parsed.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR", false);
            this.ComandoTX(this.ligaCentraliza);
            this.ComandoTX(this.negrito("Extrato No. " + pCFeCanc.infCFe.ide.nCFe) + "\r\n");
            this.ComandoTX(this.negrito("CUPOM FISCAL ELETRÔNICO - SAT") + "\r\n");
            this.ComandoTX(this.negrito(sublinhaDivisao("CANCELAMENTO")) + "\r\n");
            this.ComandoTX(this.desligaCentraliza);
            this.ComandoTX(this.negrito("DADOS DO CUPOM FISCAL ELETRÔNICO CANCELADO") + "\r\n");
            this.ComandoTX("\r\n");
            if (!string.IsNullOrEmpty(pCFeCanc.infCFe.dest.CPF))
            {
                this.ComandoTX("CPF/CNPJ do consumidor: " + string.Format("{0:000\\.000\\.000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CPF)) + "\r\n");
            }
            if (!string.IsNullOrEmpty(pCFeCanc.infCFe.dest.CNPJ))
            {
                this.ComandoTX("CPF/CNPJ do consumidor: " + string.Format("{0:00\\.000\\.000\\/0000\\-00}", Convert.ToInt64(pCFeCanc.infCFe.dest.CNPJ)) + "\r\n");
            }
            this.ComandoTX(this.negrito("TOTAL: R$ ") + pCFeCanc.infCFe.total.vCFe + "\r\n");
            this.ComandoTX("\r\n");
            
            // A scratch CFe carries only the key and emission date taken from the sale's QR text.
            CFe lCFe = new CFe();
            string[] vetItens;
            vetItens = pQrCodeVenda.Split('|');
            lCFe.infCFe.Id = "CFe" + vetItens[0];
            // The second QR field is dEmi+hEmi: its first 8 characters are the date and the next 6
            // the time, matching montaRodape's layout.
            lCFe.infCFe.ide.dEmi = vetItens[1].Substring(0, 8);
            lCFe.infCFe.ide.hEmi = vetItens[1].Substring(8, 6);
            
            DateTime dataEmissao = System.DateTime.ParseExact(lCFe.infCFe.ide.dEmi + lCFe.infCFe.ide.hEmi, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            this.iRetorno = this.ComandoTX(this.ligaCentraliza);
            // The SAT serial comes from the cancellation, while the date and key belong to the
            // cancelled sale.
            this.ComandoTX("SAT No. " + this.negrito(pCFeCanc.infCFe.ide.nserieSAT) + "\r\n");
            this.ComandoTX(dataEmissao.ToString("dd/MM/yyyy - HH:mm:ss") + "\r\n");
            this.ComandoTX("\r\n");
            this.ComandoTX(this.negrito(this.condensa(Util.formataNumCFeEspacos(lCFe.infCFe.Id.Replace("CFe","")))));
            this.imprimeCodBarrasChaveCFe(lCFe.infCFe.Id.Replace("CFe","")); 
            // The sale's full QR text is printed here, whereas imprimeCFeCanc passes only its last
            // field to the driver.
            this.imprimeQrCodeCFe(pQrCodeVenda);
            this.montaLinhaDivisora();
            this.ComandoTX(this.desligaCentraliza);
        }

        /// <summary>
        /// The sale body calls this between the item table and the totals and in place of missing
        /// fiscal notes; the cancellation body ends with it.
        /// </summary>
        public void montaLinhaDivisora()
        {
            // The rule is 67 condensed spaces, underlined.
            this.ComandoTX(this.ligaSublinhado + this.condensa(new String(' ', 67)) + this.desligaSublinhado + "\r\n");
        }

        /// <summary>
        /// Marks the start of a print sequence as success, so any later value other than 1 comes
        /// from a call made after it.
        /// </summary>
        public void limpaRetorno()
        {
            iRetorno = 1;
        }

        /// <summary>
        /// Prints one string with the tagged-text call: set baud, open, print, close, with no close
        /// before opening. Setup failures are only logged, the port is closed whether or not the
        /// print succeeds, and results go to a local, leaving iRetorno unchanged.
        /// </summary>
        public void imprimeTexto(string pTexto)
        {
            try
            {
                Int32 iret = ConfiguraTaxaSerial(Convert.ToInt32(Velocidade));
                if (iret != 1)
                {
                    Log("traduzTxtImpressao ConfiguraTaxaSerial != 1");
                }

                iret = IniciaPorta(Porta);
                if (iret != 1)
                {
                    Log("traduzTxtImpressao IniciaPorta != 1");
                }

                iret = ImprimeTextoTag(pTexto);
                if (iret != 1)
                {
                    FechaPorta();
                    return;
                }

                FechaPorta();
            }
            catch (System.Exception erro)
            {
                Log("traduzTxtImpressao -> Erro: " + erro.Message.ToString());
                throw erro;
            }
        }

        /// <summary>
        /// Prints a text file line by line with the tagged-text call, using the same baud, open and
        /// close sequence as imprimeTexto.
        /// </summary>
        public void imprimeTextoArquivo(string pPathArquivo)
        {
            string line = null;
            ArrayList linhas = new ArrayList();
            try
            {
                //le arquivo na memoria para ser impresso quando abrir a porta da impressora
                using (StreamReader sr = File.OpenText(pPathArquivo))
                {
                    // ReadLine strips line terminators, so each stored line is sent without its
                    // line break.
                    while ((line = sr.ReadLine()) != null)
                    {
                        linhas.Add(line);
                    };
                }
                Int32 iret = 0;

                iret = ConfiguraTaxaSerial(Convert.ToInt32(Velocidade));
                if (iret != 1)
                {
                    Log("traduzTxtImpressao ConfiguraTaxaSerial != 1");
                }

                iret = IniciaPorta(Porta);
                if (iret != 1)
                {
                    Log("traduzTxtImpressao IniciaPorta != 1");
                }

                for (int i = 0; i < linhas.Count; i++)
                {
                    // Each line is a separate call; the first failure is logged with that line's
                    // text, the port is closed and the remaining lines are not sent.
                    iret = ImprimeTextoTag(linhas[i].ToString());
                    if (iret != 1)
                    {
                        Log("traduzTxtImpressao: erro ao imprimir linha \"" + linhas[i].ToString() + "\"");
                        FechaPorta();
                        return;
                    }
                }

                // After the loop iret can differ from 1 only when the file had no lines and the
                // open failed; then the method returns before closing the port and before the
                // success log.
                if (iret != 1)
                {
                    return;
                }

                iret = FechaPorta();
                Log("Leu arquivo " + pPathArquivo + " e enviou impressão.");
            }
            catch (System.Exception erro)
            {
                Log("traduzTxtImpressao -> Erro: " + erro.Message.ToString());
                throw erro;
            }
        }
    }
}
