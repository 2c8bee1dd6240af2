/*
 * Checks SATLib's XML and JSON conversions and the Util helpers that write configuration, log and
 * print-signal files. The serialization tests build a sale with Dispositivo.CFeVenda, compare the
 * text with the expected element order, and read it back with Util.FromXml. The file tests take a
 * fresh folder from Ambiente.Novo and change the shared Util._SatCfg, so its values carry over
 * into later calls.
 */
using System;
using System.IO;
using System.Xml;
using SATLib;
using Xunit;

namespace Tests
{
    public class SatLibTests
    {
        [Fact]
        public void SerializaXml_escreve_o_CFe_inteiro_na_ordem_do_leiaute()
        {
            string xml = new SAT().SerializaXml(Dispositivo.CFeVenda());

            Assert.StartsWith("<CFe><infCFe versaoDadosEnt=\"0.07\"><ide><CNPJ>22222222000191</CNPJ>", xml);
            Assert.EndsWith("</CFe>", xml);
            // The PIS base 13.50 is qCom 3 times vUnCom 4.50. Assert.Contains needs this exact
            // character sequence, so the element order inside prod and imposto is checked as well.
            Assert.Contains("<det nItem=\"1\"><prod><cProd>7891</cProd><xProd>CAFE</xProd><NCM>09012100</NCM><CFOP>5102</CFOP><uCom>UN</uCom>"
                + "<qCom>3.0000</qCom><vUnCom>4.50</vUnCom><indRegra>A</indRegra><vDesc>0.50</vDesc></prod>"
                + "<imposto><ICMS><ICMS00><Orig>0</Orig><CST>00</CST><pICMS>18.00</pICMS></ICMS00></ICMS>"
                + "<PIS><PISAliq><CST>01</CST><vBC>13.50</vBC><pPIS>0.0165</pPIS></PISAliq></PIS>"
                + "<COFINS><COFINSOutr><CST>99</CST><qBCProd>3.0000</qBCProd><vAliqProd>0.5000</vAliqProd></COFINSOutr></COFINS></imposto></det>", xml);
            var lido = Util.FromXml<CFe>(xml);
            Assert.Equal("CAFE", lido.infCFe.det[0].prod.xProd);
            Assert.Equal("20.00", lido.infCFe.pgto.MP[0].vMP);
        }

        [Fact]
        public void SerializaXml2_declara_utf8_e_SerializaXmlCanc_fecha_o_documento()
        {
            // SerializaXml2 differs from SerializaXml by the leading UTF-8 declaration, which the
            // first test shows SerializaXml leaves out.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", new SAT().SerializaXml2(Dispositivo.CFeVenda()));

            var canc = new CFeCanc();
            canc.infCFe.chCanc = "CFe35200111111111000191590000012340000010000011";
            canc.infCFe.dest.CPF = "12345678909";
            string xml = new SAT().SerializaXmlCanc(canc);
            Assert.StartsWith("<CFeCanc><infCFe chCanc=\"CFe35200111111111000191590000012340000010000011\">", xml);
            Assert.EndsWith("</CFeCanc>", xml);
            Assert.Equal("12345678909", Util.FromXml<CFeCanc>(xml).infCFe.dest.CPF);
        }

        [Fact]
        public void XmlToJson_poe_a_raiz_no_topo_e_atributos_com_arroba()
        {
            var doc = new XmlDocument();
            doc.LoadXml(new SAT().SerializaXml(Dispositivo.CFeVenda()));
            string json = new SAT().XmlToJson(doc);
            Assert.StartsWith("{\"CFe\":{\"infCFe\":{\"@versaoDadosEnt\":\"0.07\"", json);
            Assert.Contains("\"@nItem\":\"1\"", json);
        }

        [Fact]
        public void SatCfg_gravado_e_lido_de_volta()
        {
            string dir = Ambiente.Novo();
            var cfg = Util._SatCfg;
            cfg.ServidorSat = "127.0.0.1";
            // Old content is written first so the assertions show that SerializaXml replaces the
            // file rather than keeping or appending to it.
            File.WriteAllText(dir + "SatCfg.xml", "conteudo antigo que deve sumir");

            cfg.SerializaXml(cfg, dir + "SatCfg.xml");

            string texto = File.ReadAllText(dir + "SatCfg.xml");
            // The file is expected to be indented, to use CRLF and to have no XML declaration.
            // FabricanteSAT is not set in this test, so checking it shows that untouched fields
            // survive the round trip.
            Assert.StartsWith("<SatCfg>\r\n  <versaoDadosEnt>0.07</versaoDadosEnt>", texto);
            var lido = Util.FromXml<SatCfg>(texto);
            Assert.Equal("127.0.0.1", lido.ServidorSat);
            Assert.Equal("Emulador", lido.FabricanteSAT);
        }

        [Fact]
        public void Log_do_dia_e_aviso_de_impressao()
        {
            string dir = Ambiente.Novo();
            Util.Log("primeira");
            Util.Log("segunda");
            // The log name carries today's date, so two calls on the same day land in one file,
            // one line each, ending in ": " plus the message.
            string[] linhas = File.ReadAllLines(dir + "Log_I_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Equal(2, linhas.Length);
            Assert.EndsWith(": segunda", linhas[1]);

            Util.AvisaInicioImpressao();
            Assert.True(File.Exists(dir + "imp.ini"));
            Util.AvisaFimImpressao();
            Assert.False(File.Exists(dir + "imp.ini"));

            Util._SatCfg.DiretorioLog = Util._SatCfg.DiretorioIntegracao = dir + "falta/";
            // Both folders now point at a missing path, so each call must fail with an
            // IOException. Running the calls as tasks with a 20 s limit turns a call that blocks
            // into a failed assertion instead of a stuck run.
            var log = System.Threading.Tasks.Task.Run(() => Assert.ThrowsAny<IOException>(() => Util.Log("sem pasta")));
            var aviso = System.Threading.Tasks.Task.Run(() => Assert.ThrowsAny<IOException>(() => Util.AvisaInicioImpressao()));
            Assert.True(System.Threading.Tasks.Task.WaitAll(new[] { log, aviso }, 20000));
        }
    }
}
