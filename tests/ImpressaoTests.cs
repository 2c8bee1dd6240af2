/*
 * Checks receipt printing end to end for each printer model. VendaEmitida runs a sale through the
 * "Emulador" driver and returns the parsed CFe along with the pipe-joined QR-code text. Each test
 * prints with one model and reads back what reached the printer. For the serial model that is a
 * file written by socat. For the spooled models it is a file named after the printer under
 * SPOOL_STUB_DIR, and for the Epson and Elgin classes it is the file given as the port. Every test
 * starts from Ambiente.Novo, so logs and output land in a fresh folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SATLib;
using Xunit;
using Util = SATLib.Util;

namespace Tests
{
    /// <summary>
    /// Receipts through Impressao on the printer stand-ins: a pseudo-terminal made by socat for the
    /// serial printer, the spooler stand-in (SPOOL_STUB_DIR) and the InterfaceEpsonNF stand-in.
    /// </summary>
    public class ImpressaoTests
    {
        /// <summary>A sale completed by the SAT device stand-in, saved where the service saves it.</summary>
        public static CFe VendaEmitida(string dir, out string qrCodeVenda)
        {
            // Gives the driver a new folder, so activation with session 1 and the sale with
            // session 2 start from a device with no earlier history.
            Dispositivo.Novo();
            var sat = Dispositivo.Driver("Emulador");
            sat.ativarSAT(1, Dispositivo.Codigo, Dispositivo.Cnpj);
            // The reply's fields are separated by '|', and field 6 holds the CFe XML in base64.
            string[] r = sat.enviarDadosVenda(2, Dispositivo.Codigo, Dispositivo.Venda()).Split('|');
            string xml = Util.decodificaBase64(r[6]);
            // Saved so that later tests can reparse the sale or print it from its path.
            File.WriteAllText(dir + "XmlDecodificado.xml", xml);
            CFe cfe = Util.FromXml<CFe>(xml);
            // Joins the key without its "CFe" prefix, the emission date and time run together, the
            // total, the buyer's CPF and the QR-code signature, with '|' between them.
            qrCodeVenda = cfe.infCFe.Id.Replace("CFe", "") + "|" + cfe.infCFe.ide.dEmi + cfe.infCFe.ide.hEmi + "|" + cfe.infCFe.total.vCFe + "|" + cfe.infCFe.dest.CPF + "|" + cfe.infCFe.ide.assinaturaQRCODE;
            return cfe;
        }

        private static string Spool(string dir)
        {
            // Points spooled jobs at dir/spool; the returned path is where a job for the printer
            // named "Recibo" is read back.
            Environment.SetEnvironmentVariable("SPOOL_STUB_DIR", dir + "spool");
            return dir + "spool/Recibo";
        }

        /// <summary>Runs pImprime with a serial printer on a socat pseudo-terminal; returns what it printed.</summary>
        private static string ImprimeSerial(string dir, Action<string> pImprime)
        {
            // socat copies one way from a new pseudo-terminal, linked at dir/tty, into
            // dir/saida.bin, appending; ignoreeof keeps it reading when the writing side closes
            // the port.
            var socat = Process.Start(new ProcessStartInfo("socat", "-u pty,raw,echo=0,link=" + dir + "tty,ignoreeof OPEN:" + dir + "saida.bin,creat,append") { UseShellExecute = false });
            try
            {
                // Waits up to 100 × 50 ms, 5 seconds, for socat to create the link before
                // printing.
                for (int i = 0; i < 100 && !File.Exists(dir + "tty"); i++) Thread.Sleep(50);
                pImprime(dir + "tty");
                long tamanho = -1;
                // Polls up to 40 times at 100 ms until the output file is non-empty and its size
                // equals the size read on the previous pass. Because tamanho starts at -1, the
                // condition short-circuits, and Length is never called on a file that may not
                // exist yet.
                for (int i = 0; i < 40 && (tamanho <= 0 || tamanho != new FileInfo(dir + "saida.bin").Length); i++)
                {
                    tamanho = File.Exists(dir + "saida.bin") ? new FileInfo(dir + "saida.bin").Length : -1;
                    Thread.Sleep(100);
                }
                // Decoded with code page 860, the encoding EscPos writes in, so accented text such
                // as "ELETRÔNICO" compares as written.
                return Encoding.GetEncoding(860).GetString(File.ReadAllBytes(dir + "saida.bin"));
            }
            finally
            {
                // Killed in finally so that socat never outlives a failing test.
                socat.Kill();
            }
        }

        [Fact]
        public void Extrato_de_venda_na_EscGenerica_serial()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);
            string saida = ImprimeSerial(dir, porta => new Impressao(Impressao.Modelo.EscGenerica, porta, "9600").imprimeExtratoVendaSat(cfe));

            Assert.Contains("CUPOM FISCAL ELETRÔNICO - SAT", saida);
            // The serial model prints the quantity as "3.0000", while the spooled EscPos model in
            // the next test prints "3".
            Assert.Contains("1 7891 CAFE 3.0000 UN X 4.50", saida);
            Assert.Contains("TOTAL R$", saida);
            Assert.Contains("12.00", saida);
            Assert.Contains(Util.formataNumCFeEspacos(cfe.infCFe.Id.Replace("CFe", "")), saida);
            // Printing must not leave an imp.ini in the folder.
            Assert.False(File.Exists(dir + "imp.ini"));
        }

        [Fact]
        public void Extrato_de_venda_no_spooler_EscPos_e_EscBema()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);
            string arquivo = Spool(dir);
            string chave = Util.formataNumCFeEspacos(cfe.infCFe.Id.Replace("CFe", ""));
            var avisados = new System.Collections.Generic.List<object>();
            // A strong reference is used because the lambda is held nowhere else.
            // Publicacao.messageHub is shared by all tests, so the token unsubscribes right after
            // printing.
            var token = Publicacao.messageHub.Subscribe<Mensagem>(m => avisados.Add(m.Sender), true);

            var impressao = new Impressao(Impressao.Modelo.SpoolEscPos, "Recibo", "9600");
            impressao.imprimeExtratoVendaSat(cfe);
            Publicacao.messageHub.Unsubscribe<Mensagem>(token);
            // Exactly one message is expected, and its sender is the Impressao object itself.
            Assert.Equal(new object[] { impressao }, avisados);
            // This job is read as ISO-8859-1 and expected without the accent, unlike the code page
            // 860 reading of the Bematech job below.
            string escPos = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(arquivo));
            Assert.Contains("CUPOM FISCAL ELETRONICO - SAT", escPos);
            Assert.Contains("1 7891 CAFE 3 UN X 4.50", escPos);
            Assert.Contains("12.00", escPos);
            Assert.Contains(chave, escPos);

            // Deleted so that the second model's job is read on its own.
            File.Delete(arquivo);
            new Impressao(Impressao.Modelo.Bematech, "Recibo", "9600").imprimeExtratoVendaSat(cfe);
            string escBema = Encoding.GetEncoding(860).GetString(File.ReadAllBytes(arquivo));
            Assert.Contains("CUPOM FISCAL ELETRÔNICO - SAT", escBema);
            Assert.Contains("CAFE", escBema);
            Assert.Contains("12.00", escBema);
            Assert.Contains(chave, escBema);
            string digitos = cfe.infCFe.Id.Replace("CFe", "");
            // Expects GS k with 'I' (the CODE128 form), then a length byte of 22, then the first
            // 22 of the 44 key digits, ending in CR LF.
            Assert.Contains("\u001Dk" + "I" + (char)22 + digitos.Substring(0, 22) + "\r\n", escBema);
        }

        [Fact]
        public void Extrato_que_falha_nao_sai_no_proximo_trabalho_e_a_cultura_do_chamador_volta()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);
            // Reparsed from the saved XML so that the original cfe stays intact for the print that
            // must succeed.
            CFe ieInvalida = Util.FromXml<CFe>(File.ReadAllText(dir + "XmlDecodificado.xml"));
            ieInvalida.infCFe.emit.IE = "ISENTO";
            string arquivo = Spool(dir);
            // pt-BR writes decimals with a comma; the check after each print shows that printing
            // leaves the thread in the caller's culture, and finally restores the original culture
            // for other tests.
            var cultura = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
                foreach (var modelo in new[] { Impressao.Modelo.SpoolEscPos, Impressao.Modelo.SpoolEscBema })
                {
                    var impressao = new Impressao(modelo, "Recibo", "9600");
                    impressao.imprimeExtratoVendaSat(cfe);
                    Assert.Equal("pt-BR", Thread.CurrentThread.CurrentCulture.Name);

                    // Printing with the IE set to "ISENTO" must throw a FormatException.
                    Assert.Throws<FormatException>(() => impressao.imprimeExtratoVendaSat(ieInvalida));
                    // Deleting the spool file first means the read below holds only the next job,
                    // so the missing issuer name shows that nothing of the failed receipt was
                    // carried into it.
                    File.Delete(arquivo);
                    impressao.imprimeTexto("depois da falha");
                    string saida = File.ReadAllText(arquivo);
                    Assert.Contains("depois da falha", saida);
                    Assert.DoesNotContain(cfe.infCFe.emit.xNome, saida);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultura;
            }

            // The same spool file, written through the constructor that takes two more numbers.
            new SpoolEscBema("Recibo", "9600", 48, 64).imprimeTexto("colunas dadas");
            Assert.Contains("colunas dadas", File.ReadAllText(arquivo));
        }

        [Fact]
        public void Extrato_de_cancelamento_texto_arquivo_e_xml()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);
            // Session 3 follows sessions 1 and 2 used by VendaEmitida; an empty string is passed
            // as the cancellation data.
            string[] r = Dispositivo.Driver("Emulador").cancelarUltimaVenda(3, Dispositivo.Codigo, cfe.infCFe.Id, "").Split('|');
            CFeCanc canc = Util.FromXml<CFeCanc>(Util.decodificaBase64(r[6]));
            string arquivo = Spool(dir);
            File.WriteAllText(dir + "texto.txt", "linha um\nlinha dois\n");
            var impressao = new Impressao(Impressao.Modelo.SpoolEscPos, "Recibo", "9600");

            // All four calls go to the same spool file, and the asserts below expect text from
            // each of them in it.
            impressao.imprimeExtratoCancelamentoSat(canc, qr);
            impressao.imprimeTexto("Texto livre");
            impressao.imprimeTextoArquivo(dir + "texto.txt");
            impressao.imprimeCFePorPathXML(dir + "XmlDecodificado.xml");

            string saida = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(arquivo));
            Assert.Contains("CANCELAMENTO", saida);
            Assert.Contains(Util.formataNumCFeEspacos(canc.infCFe.Id.Replace("CFe", "")), saida);
            Assert.Contains(Util.formataNumCFeEspacos(cfe.infCFe.Id.Replace("CFe", "")), saida);
            Assert.Contains("Texto livre", saida);
            Assert.Contains("linha um\nlinha dois\n", saida);
            // imprimeCFePorPathXML loads the sale saved by VendaEmitida, whose number must appear
            // after "Extrato No.".
            Assert.Contains("Extrato No. " + cfe.infCFe.ide.nCFe, saida);
        }

        [Fact]
        public void Classes_Epson_e_Elgin_pela_InterfaceEpsonNF()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);

            // Here the port argument is a file path; the asserts expect that file to hold a
            // "[porta aberta a N bps]" line with the given speed, followed by the printed text.
            var epson = new SATLib.Epson(dir + "epson.txt", "9600");
            epson.imprimeCFe(cfe);
            epson.imprimeTexto("texto epson");
            var elgin = new SATLib.Elgin(dir + "elgin.txt", "115200");
            // An empty CFeCanc still prints, and the sale's QR text from VendaEmitida appears
            // after "QRCode da venda:".
            elgin.imprimeCFeCanc(new CFeCanc(), qr);
            elgin.imprimeTextoArquivo(dir + "XmlDecodificado.xml");

            string saidaEpson = File.ReadAllText(dir + "epson.txt");
            Assert.Contains("[porta aberta a 9600 bps]", saidaEpson);
            Assert.Contains(cfe.infCFe.Id, saidaEpson);
            Assert.Contains("texto epson", saidaEpson);
            // iRetorno is 1 after these successful calls, against 0 after the failed call in the
            // next test.
            Assert.Equal(1, epson.iRetorno);
            string saidaElgin = File.ReadAllText(dir + "elgin.txt");
            Assert.Contains("[porta aberta a 115200 bps]", saidaElgin);
            Assert.Contains("QRCode da venda: " + cfe.infCFe.ide.assinaturaQRCODE, saidaElgin);
        }

        [Fact]
        public void Epson_e_Elgin_montam_linhas_largas_e_fecham_a_porta_apos_falha()
        {
            string dir = Ambiente.Novo();
            string qr;
            CFe cfe = VendaEmitida(dir, out qr);
            // A long IE, IM and product name exercise the wide-line layout; montaCabecalho and
            // montaCorpo must not throw.
            cfe.infCFe.emit.IE = "111111111111";
            cfe.infCFe.emit.IM = "123456";
            cfe.infCFe.det[0].prod.xProd = "CAFE TORRADO E MOIDO TRADICIONAL EMBALADO A VACUO 500G";

            var epson = new SATLib.Epson(dir + "epson.txt", "9600");
            epson.montaCabecalho(cfe);
            epson.montaCorpo(cfe);
            var elgin = new SATLib.Elgin(dir + "elgin.txt", "9600");
            elgin.montaCabecalho(cfe);
            elgin.montaCorpo(cfe);

            // A missing XML file must set iRetorno to 0, and the test expects EPSON_FechaPorta to
            // return 0 afterwards.
            epson.imprimeCFePorPathXML(dir + "nao-existe.xml");
            Assert.Equal(0, epson.iRetorno);
            Assert.Equal(0, SATLib.Epson.EPSON_FechaPorta());
        }

        [Fact]
        public void Daruma_recusada_e_falha_de_impressao_registrada_repassada_e_sem_imp_ini()
        {
            string dir = Ambiente.Novo();
            // The Daruma model is refused in the constructor, and the log checked below must
            // record the refusal.
            Assert.Throws<NotImplementedException>(() => new Impressao(Impressao.Modelo.Daruma, "Recibo", "9600"));

            // A port path that does not exist makes the first print throw an IOException or one of
            // its subtypes.
            var impressao = new Impressao(Impressao.Modelo.EscGenerica, dir + "nao-existe", "9600");
            Assert.ThrowsAny<IOException>(() => impressao.imprimeTexto("nada"));
            Assert.False(File.Exists(dir + "imp.ini"));

            // The log file is named from today's date and lies in DiretorioLog, which Ambiente set
            // to dir.
            string log = File.ReadAllText(dir + "Log_I_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Contains("Erro em Impressao(ctor): Modelo de impressora não compatível.", log);
            Assert.Contains("Erro em imprimeTexto: ", log);
        }
    }
}
