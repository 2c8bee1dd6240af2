/*
 * Drives ServicoCFe end to end, built from a SatCfg.xml path. A pipe-separated sale or
 * cancellation text dropped in the integration folder is read by ProcessaPasta and sent to the
 * driver chosen by FabricanteSAT. The service answers with a .ret file, an XML backup and a
 * receipt in the spool folder. Station mode listens on PortaEstacao and answers
 * command|session|fields frames sent over TCP by SatRemoto. Configuracao rewrites the shared
 * Util._SatCfg, and results are also read from the static CacheFiscal and Dispositivo.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Hardware.Globais;
using SATLib;
using Servico;
using Xunit;
using Util = SATLib.Util;

namespace Tests
{
    /// <summary>
    /// The service as Program starts it (ServicoCFe), on the SAT device and spooler stand-ins.
    /// </summary>
    public class ServicoCFeTests
    {
        /// <summary>
        /// Item 1 is 2 × 15.90 = 31.80 and item 2 is 4.99 less its 0.49 discount = 4.50.
        /// DescAcrEntr then takes 1.00 off the 36.30 subtotal, giving the 35.30 total asserted
        /// below. The blank fields exercise how LeVenda handles empty values.
        /// </summary>
        private const string Venda =
            "infCFe|0.07|Obrigado pela preferencia\r\nTrib aprox R$: 7.93 Fed\r\nFonte IBPT SP\r\n" +
            "ide|12345678|SGR\r\n" +
            "emit|11111111000191|111111111111|||N\r\n" +
            "dest||12345678909|\r\n" +
            "DescAcrEntr|1.00|\r\n" +
            "total|\r\n" +
            "det|1|7891|7891000100103|CAFE|09012100|5102|UN|2.0000|15.90|A||\r\n" +
            "ICMS00|0|00|18.00\r\nPISAliq|01|31.80|0.0165\r\nCOFINSAliq|01|31.80|0.0760\r\n" +
            "det|2|7896||ACUCAR|17019900|5102|KG|1.0000|4.99|A|0.49|\r\n" +
            "ICMS40|0|40\r\nPISNT|04\r\nCOFINSNT|04\r\n" +
            "MP|01|50.00|\r\n";

        /// <summary>A SatCfg written to the folder of a fresh environment, on an activated device.</summary>
        private static string Configuracao(string fabricante, string impressao = "S", string servidor = "localhost")
        {
            // cfg is the shared static configuration, so whatever an earlier test set is
            // overwritten here before being saved into the new folder.
            string dir = Ambiente.Novo();
            var cfg = Util._SatCfg;
            cfg.DiretorioIntegracao = dir + "integracao/";
            cfg.DiretorioLog = dir + "log/";
            cfg.DiretorioBackupXmlCFe = dir + "xml/";
            cfg.FabricanteSAT = fabricante;
            cfg.Impressao = impressao;
            cfg.FabricanteImpressora = "SpoolEscPos";
            cfg.PortaImpressora = "Recibo";
            cfg.VelocidadeImpressora = "9600";
            cfg.ServidorSat = servidor;
            cfg.SerializaXml(cfg, dir + "SatCfg.xml");
            // The spool printer writes into this folder, and Impresso reads the receipt back from
            // it.
            Environment.SetEnvironmentVariable("SPOOL_STUB_DIR", dir + "spool");
            // A Remoto service has no device of its own and uses the station's, so only local
            // configurations create and activate a device.
            if (fabricante != "Remoto")
            {
                Dispositivo.Novo();
                new Emulador().ativarSAT(1, Dispositivo.Codigo, Dispositivo.Cnpj);
            }
            return dir;
        }

        private static string Impresso(string dir)
        {
            // Returns an empty string when no receipt file exists, which lets a test assert that
            // nothing was printed.
            return File.Exists(dir + "spool/Recibo") ? Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(dir + "spool/Recibo")) : "";
        }

        [Fact]
        public void Inicio_escolhe_o_driver_pelo_nome_e_cria_as_pastas()
        {
            string dir = Configuracao("Dimep");
            var servico = new ServicoCFe(dir + "SatCfg.xml");

            // The constructor picks the driver from FabricanteSAT and creates the integration, log
            // and XML folders. CriaDriver maps Remoto to SatRemoto and rejects an unknown name
            // with NotSupportedException.
            Assert.IsType<Dimep>(servico.Sat);
            Assert.NotNull(servico.Impressao);
            Assert.True(Directory.Exists(dir + "integracao") && Directory.Exists(dir + "log") && Directory.Exists(dir + "xml"));
            Assert.Equal(dir + "log/", Util._SatCfg.DiretorioLog);
            Assert.IsType<SatRemoto>(ServicoCFe.CriaDriver("Remoto"));
            Assert.Throws<NotSupportedException>(() => ServicoCFe.CriaDriver("Daruma"));
        }

        [Fact]
        public void Venda_cancelamento_e_ultima_sessao_fiscal_pela_pasta_de_integracao()
        {
            string dir = Configuracao("Emulador");
            var servico = new ServicoCFe(dir + "SatCfg.xml");
            File.WriteAllText(dir + "integracao/cfe.sat", Venda);

            servico.ProcessaPasta();

            // The reply is split on '|'. Field 1 is the status, field 8 is the key with a CFe
            // prefix that also names the XML backup, and fields 7 and 11 are reused in the
            // cancellation line below.
            string[] ret = File.ReadAllText(dir + "integracao/cfe.ret").Split('|');
            Assert.Equal("06000", ret[1]);
            Assert.False(File.Exists(dir + "integracao/cfe.sat"));
            CFe cfe = Util.FromXml<CFe>(File.ReadAllText(dir + "xml/" + ret[8] + ".xml"));
            Assert.Equal("35.30", cfe.infCFe.total.vCFe);
            // CRLF line breaks in the free text of the infCFe record come out as single \n
            // characters in infCpl.
            Assert.Equal("Obrigado pela preferencia\nTrib aprox R$: 7.93 Fed\nFonte IBPT SP", cfe.infCFe.infAdic.infCpl);
            Assert.Equal(File.ReadAllText(dir + "xml/XmlDecodificado.xml"), File.ReadAllText(dir + "xml/" + ret[8] + ".xml"));
            Assert.Contains("Extrato No. " + cfe.infCFe.ide.nCFe, Impresso(dir));
            // consultarUltimaSessaoFiscal must return exactly the reply already written to
            // cfe.ret.
            Assert.Equal(File.ReadAllText(dir + "integracao/cfe.ret"), servico.Sat.consultarUltimaSessaoFiscal(0, ""));

            // The cancellation line is the key without its CFe prefix, the CPF and an empty field,
            // followed by the QR data: key, reply field 7, total 35.30, CPF and reply field 11.
            string qr = ret[8].Replace("CFe", "") + "|" + ret[7] + "|35.30|12345678909|" + ret[11];
            File.WriteAllText(dir + "integracao/cfecanc.sat", ret[8].Replace("CFe", "") + "|12345678909||" + qr);
            servico.ProcessaPasta();

            string[] canc = File.ReadAllText(dir + "integracao/cfecanc.ret").Split('|');
            Assert.Equal("07000", canc[1]);
            Assert.Equal(ret[8], Util.FromXml<CFeCanc>(File.ReadAllText(dir + "xml/XmlDecodificado.xml")).infCFe.chCanc);
            Assert.Contains("CANCELAMENTO", Impresso(dir));
            Assert.Equal(File.ReadAllText(dir + "integracao/cfecanc.ret"), CacheFiscal.UltimoComandoFiscalRetornado);
        }

        [Fact]
        public void Estacao_atende_o_SatRemoto_e_quadro_em_varios_segmentos()
        {
            string dir = Configuracao("Emulador", "N");
            var estacao = new ServicoCFe(dir + "SatCfg.xml");
            estacao.IniciaEstacao();
            try
            {
                var remoto = new SatRemoto();
                remoto.defineServidorSat("127.0.0.1");
                // Each call opens its own connection to the station, and each reply starts with
                // the echoed session number. The ativarSAT call targets the device that
                // Configuracao already activated.
                Assert.StartsWith("7|08000|", remoto.consultarSAT(7));
                Assert.StartsWith("8|04003|", remoto.ativarSAT(8, Dispositivo.Codigo, Dispositivo.Cnpj));

                string xml = new SAT().SerializaXml(estacao.LeVenda(Venda, out string codigo));
                using (var cliente = new TcpClient("127.0.0.1", ServicoCFe.PortaEstacao))
                {
                    // The frame goes out in two writes 100 ms apart, so the station has to keep
                    // reading until the whole frame has arrived before it parses. ReadToEnd relies
                    // on the station closing the connection after its reply.
                    byte[] quadro = Encoding.ASCII.GetBytes("EnviarDadosVenda|9|" + codigo + "|" + xml);
                    NetworkStream rede = cliente.GetStream();
                    rede.Write(quadro, 0, 100);
                    Thread.Sleep(100);
                    rede.Write(quadro, 100, quadro.Length - 100);
                    var resposta = new StreamReader(rede, Encoding.ASCII).ReadToEnd();
                    Assert.StartsWith("9|06000|", resposta);
                    Assert.Equal(resposta, CacheFiscal.UltimoComandoFiscalRetornado);
                }
            }
            finally
            {
                estacao.ParaEstacao();
            }
        }

        [Fact]
        public void SatRemoto_junta_a_resposta_que_chega_em_varios_segmentos()
        {
            // The test acts as the station itself. ReuseAddress lets it bind the port again right
            // after earlier tests have used it.
            var estacao = new TcpListener(System.Net.IPAddress.Loopback, ServicoCFe.PortaEstacao);
            estacao.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            estacao.Start();
            var atende = new Thread(() =>
            {
                using (var cliente = estacao.AcceptTcpClient())
                {
                    NetworkStream rede = cliente.GetStream();
                    // The reply goes out in pieces of 12 and 15 bytes, 200 ms apart, and closing
                    // the client marks its end, so SatRemoto must join both reads.
                    rede.Write(Encoding.ASCII.GetBytes("5|08000|SAT "), 0, 12);
                    Thread.Sleep(200);
                    rede.Write(Encoding.ASCII.GetBytes("em operacao.|||"), 0, 15);
                }
            });
            atende.Start();
            try
            {
                var remoto = new SatRemoto();
                remoto.defineServidorSat("localhost");
                Assert.Equal("5|08000|SAT em operacao.|||", remoto.consultarSAT(5));
            }
            finally
            {
                atende.Join();
                estacao.Stop();
            }
        }

        [Fact]
        public void Servico_remoto_vende_pela_estacao()
        {
            string dirEstacao = Configuracao("Emulador", "N");
            var estacao = new ServicoCFe(dirEstacao + "SatCfg.xml");
            estacao.IniciaEstacao();
            try
            {
                // Configuracao skips device setup for Remoto, so the device prepared for the
                // station stays in Dispositivo.
                string dir = Configuracao("Remoto", "N", "localhost");
                var remoto = new ServicoCFe(dir + "SatCfg.xml");
                // The accented text checks that non-ASCII characters survive the trip through the
                // station and back into infCpl.
                File.WriteAllText(dir + "integracao/cfe.sat", Venda.Replace("Obrigado pela preferencia", "Promoção de verão"));

                remoto.ProcessaPasta();

                string[] ret = File.ReadAllText(dir + "integracao/cfe.ret").Split('|');
                Assert.Equal("06000", ret[1]);
                CFe cfe = Util.FromXml<CFe>(File.ReadAllText(dir + "xml/" + ret[8] + ".xml"));
                Assert.Equal("Promoção de verão\nTrib aprox R$: 7.93 Fed\nFonte IBPT SP", cfe.infCFe.infAdic.infCpl);
            }
            finally
            {
                estacao.ParaEstacao();
            }
        }

        [Fact]
        public void Regras_campo_vazio_venda_recusada_e_quadro_desconhecido()
        {
            string dir = Configuracao("Emulador");
            var servico = new ServicoCFe(dir + "SatCfg.xml");

            // A blank cEAN, a blank CNPJ in dest and a blank second value in DescAcrEntr each
            // cause their element to be left out of the XML.
            string xml = new SAT().SerializaXml(servico.LeVenda(Venda, out string codigo));
            Assert.Contains("<prod><cProd>7896</cProd><xProd>ACUCAR</xProd>", xml);
            Assert.Contains("<dest><CPF>12345678909</CPF></dest>", xml);
            Assert.Contains("<DescAcrEntr><vDescSubtot>1.00</vDescSubtot></DescAcrEntr>", xml);

            // After blocking, the sale is refused: the reply carries 06006, nothing is printed and
            // no XmlDecodificado.xml is written.
            servico.Sat.bloquearSAT(2, Dispositivo.Codigo);
            File.WriteAllText(dir + "integracao/cfe.sat", Venda);
            servico.ProcessaPasta();
            Assert.Contains("|06006|", File.ReadAllText(dir + "integracao/cfe.ret"));
            Assert.Equal("", Impresso(dir));
            Assert.False(File.Exists(dir + "xml/XmlDecodificado.xml"));

            // ExecutaQuadro answers an unknown command name with text instead of throwing.
            Assert.Equal("Comando desconhecido: Formatar", servico.ExecutaQuadro("Formatar|1|12345678"));
        }
    }
}
