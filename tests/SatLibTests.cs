using System;
using System.IO;
using System.Xml;
using SATLib;
using Xunit;

namespace Tests
{
    public class SatLibTests
    {
        private static CFe Venda()
        {
            var cfe = new CFe();
            cfe.infCFe.ide.CNPJ = "22222222000191";
            cfe.infCFe.ide.signAC = "SGR";
            cfe.infCFe.ide.numeroCaixa = "001";
            cfe.infCFe.emit.CNPJ = "11111111000191";
            cfe.infCFe.emit.IE = "111111111111";
            cfe.infCFe.emit.indRatISSQN = "N";
            var item = new det { nItem = "1" };
            item.prod.cProd = "7891";
            item.prod.xProd = "CAFE";
            item.prod.qCom = "2.0000";
            item.prod.vUnCom = "5.00";
            item.prod.indRegra = "A";
            item.imposto.ICMS = new ICMS { ICMS00 = new ICMS00 { Orig = "0", CST = "00", pICMS = "18.00" } };
            item.imposto.PIS = new PIS { PISAliq = new PISAliq { CST = "01", vBC = "10.00", pPIS = "0.0165" } };
            item.imposto.COFINS = new COFINS { COFINSOutr = new COFINSOutr { CST = "99", qBCProd = "2.0000", vAliqProd = "0.5000" } };
            cfe.infCFe.det.Add(item);
            cfe.infCFe.pgto.MP.Add(new MP { cMP = "01", vMP = "10.00" });
            return cfe;
        }

        [Fact]
        public void SerializaXml_escreve_o_CFe_inteiro_na_ordem_do_leiaute()
        {
            string xml = new SAT().SerializaXml(Venda());

            Assert.StartsWith("<CFe><infCFe versaoDadosEnt=\"0.07\"><ide><CNPJ>22222222000191</CNPJ>", xml);
            Assert.EndsWith("</CFe>", xml);
            Assert.Contains("<det nItem=\"1\"><prod><cProd>7891</cProd><xProd>CAFE</xProd><qCom>2.0000</qCom><vUnCom>5.00</vUnCom><indRegra>A</indRegra></prod>"
                + "<imposto><ICMS><ICMS00><Orig>0</Orig><CST>00</CST><pICMS>18.00</pICMS></ICMS00></ICMS>"
                + "<PIS><PISAliq><CST>01</CST><vBC>10.00</vBC><pPIS>0.0165</pPIS></PISAliq></PIS>"
                + "<COFINS><COFINSOutr><CST>99</CST><qBCProd>2.0000</qBCProd><vAliqProd>0.5000</vAliqProd></COFINSOutr></COFINS></imposto></det>", xml);
            var lido = Util.FromXml<CFe>(xml);
            Assert.Equal("CAFE", lido.infCFe.det[0].prod.xProd);
            Assert.Equal("10.00", lido.infCFe.pgto.MP[0].vMP);
        }

        [Fact]
        public void SerializaXml2_declara_utf8_e_SerializaXmlCanc_fecha_o_documento()
        {
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", new SAT().SerializaXml2(Venda()));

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
            doc.LoadXml(new SAT().SerializaXml(Venda()));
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
            File.WriteAllText(dir + "SatCfg.xml", "conteudo antigo que deve sumir");

            cfg.SerializaXml(cfg, dir + "SatCfg.xml");

            string texto = File.ReadAllText(dir + "SatCfg.xml");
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
            string[] linhas = File.ReadAllLines(dir + "Log_I_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Equal(2, linhas.Length);
            Assert.EndsWith(": segunda", linhas[1]);

            Util.AvisaInicioImpressao();
            Assert.True(File.Exists(dir + "imp.ini"));
            Util.AvisaFimImpressao();
            Assert.False(File.Exists(dir + "imp.ini"));
        }
    }
}
