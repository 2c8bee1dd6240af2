/*
 * Takes each SAT driver through activation, a sale and its cancellation, and checks what the
 * device refuses. Dispositivo gives each test a new device folder through SAT_STUB_DIR and picks a
 * driver by name. It also builds one fixed sale, which the service's SAT class serializes to XML
 * before it is sent. Replies are strings separated by '|': the first field echoes the session
 * number and the second holds the result code.
 */
using System;
using System.IO;
using SATLib;
using Servico;
using Xunit;
using Util = SATLib.Util;

namespace Tests
{
    /// <summary>
    /// A fresh SAT device stand-in, the drivers by name and a sale as the service serializes it.
    /// </summary>
    public static class Dispositivo
    {
        public const string Codigo = "12345678";
        public const string Cnpj = "11111111000191";

        public static void Novo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Each call points the drivers at a new empty folder, so device state from earlier
            // tests is not reused.
            Environment.SetEnvironmentVariable("SAT_STUB_DIR", dir);
        }

        public static ISAT Driver(string nome)
        {
            switch (nome)
            {
                case "Emulador": return new Emulador();
                case "Elgin": return new Servico.Elgin();
                case "Dimep": return new Dimep();
                case "Epson": return new EpsonSat();
                case "Sweda": return new Sweda();
                // Any other name, including "ControlId", gives the ControlId driver.
                default: return new ControlId();
            }
        }

        public static string Venda()
        {
            return new SAT().SerializaXml(CFeVenda());
        }

        public static CFe CFeVenda()
        {
            var cfe = new CFe();
            cfe.infCFe.ide.CNPJ = "22222222000191";
            cfe.infCFe.ide.signAC = "SGR";
            cfe.infCFe.ide.numeroCaixa = "001";
            cfe.infCFe.emit.CNPJ = Cnpj;
            cfe.infCFe.emit.IE = "111111111111";
            cfe.infCFe.emit.indRatISSQN = "N";
            cfe.infCFe.dest.CPF = "12345678909";
            var item = new det { nItem = "1" };
            item.prod.cProd = "7891";
            item.prod.xProd = "CAFE";
            item.prod.NCM = "09012100";
            item.prod.CFOP = "5102";
            item.prod.uCom = "UN";
            // These values give known totals: 3.0000 × 4.50 = 13.50 gross, less the 0.50 item
            // discount and the 1.00 subtotal discount, is 12.00. Paying 20.00 then leaves 8.00
            // change, as the driver test asserts.
            item.prod.qCom = "3.0000";
            item.prod.vUnCom = "4.50";
            item.prod.indRegra = "A";
            item.prod.vDesc = "0.50";
            item.imposto.ICMS = new ICMS { ICMS00 = new ICMS00 { Orig = "0", CST = "00", pICMS = "18.00" } };
            item.imposto.PIS = new PIS { PISAliq = new PISAliq { CST = "01", vBC = "13.50", pPIS = "0.0165" } };
            item.imposto.COFINS = new COFINS { COFINSOutr = new COFINSOutr { CST = "99", qBCProd = "3.0000", vAliqProd = "0.5000" } };
            cfe.infCFe.det.Add(item);
            cfe.infCFe.total.DescAcrEntr = new DescAcrEntr { vDescSubtot = "1.00" };
            cfe.infCFe.pgto.MP.Add(new MP { cMP = "01", vMP = "20.00" });
            return cfe;
        }

    }

    public class SatDispositivoTests
    {
        private const string Codigo = Dispositivo.Codigo;

        [Theory]
        [InlineData("Emulador")]
        [InlineData("Elgin")]
        [InlineData("Dimep")]
        [InlineData("Epson")]
        [InlineData("Sweda")]
        [InlineData("ControlId")]
        public void Driver_ativa_vende_e_cancela(string nome)
        {
            Dispositivo.Novo();
            ISAT sat = Dispositivo.Driver(nome);
            // Activation must echo session 1 and return code 04000.
            Assert.StartsWith("1|04000|", sat.ativarSAT(1, Codigo, Dispositivo.Cnpj));

            string[] venda = sat.enviarDadosVenda(2, Codigo, Dispositivo.Venda()).Split('|');
            Assert.Equal("06000", venda[1]);
            CFe cfe = Util.FromXml<CFe>(Util.decodificaBase64(venda[6]));
            Assert.Equal(venda[8], cfe.infCFe.Id);
            // The Id is "CFe" followed by the 44-digit key, and field 8 of the reply holds the
            // same Id.
            Assert.Equal(44, cfe.infCFe.Id.Length - 3);
            Assert.Equal("13.50", cfe.infCFe.det[0].prod.vProd);
            Assert.Equal("12.00", cfe.infCFe.total.vCFe);
            Assert.Equal("8.00", cfe.infCFe.pgto.vTroco);
            Assert.Equal("RUA DAS FLORES", cfe.infCFe.emit.enderEmit.xLgr);

            // The cancellation must point back to the sale's key and carry the sale's total and
            // the buyer's CPF.
            string[] canc = sat.cancelarUltimaVenda(3, Codigo, cfe.infCFe.Id, "<CFeCanc/>").Split('|');
            Assert.Equal("07000", canc[1]);
            CFeCanc cfeCanc = Util.FromXml<CFeCanc>(Util.decodificaBase64(canc[6]));
            Assert.Equal(cfe.infCFe.Id, cfeCanc.infCFe.chCanc);
            Assert.Equal("12.00", cfeCanc.infCFe.total.vCFe);
            Assert.Equal("12345678909", cfeCanc.infCFe.dest.CPF);
        }
    
        [Fact]
        public void Dispositivo_recusa_codigo_errado_venda_bloqueada_e_cancelamento_fora_da_ultima_venda()
        {
            Dispositivo.Novo();
            ISAT sat = Dispositivo.Driver("Emulador");
            sat.ativarSAT(1, Codigo, Dispositivo.Cnpj);

            // With the wrong activation code, both the sale and the block are refused, with codes
            // 06001 and 16001.
            Assert.StartsWith("2|06001|", sat.enviarDadosVenda(2, "errado", Dispositivo.Venda()));
            Assert.StartsWith("3|16001|", sat.bloquearSAT(3, "errado"));

            // Blocking succeeds with 16000; a sale while blocked returns 06006, and unblocking
            // returns 17000.
            Assert.StartsWith("4|16000|", sat.bloquearSAT(4, Codigo));
            Assert.StartsWith("5|06006|", sat.enviarDadosVenda(5, Codigo, Dispositivo.Venda()));
            Assert.StartsWith("6|17000|", sat.desbloquearSAT(6, Codigo));

            string primeira = sat.enviarDadosVenda(7, Codigo, Dispositivo.Venda()).Split('|')[8];
            string segunda = sat.enviarDadosVenda(8, Codigo, Dispositivo.Venda()).Split('|')[8];
            // Only the latest sale can be cancelled: the earlier one gets 07007, the later one
            // 07000, and cancelling that one again gets 07007.
            Assert.StartsWith("9|07007|", sat.cancelarUltimaVenda(9, Codigo, primeira, ""));
            Assert.StartsWith("10|07000|", sat.cancelarUltimaVenda(10, Codigo, segunda, ""));
            Assert.StartsWith("11|07007|", sat.cancelarUltimaVenda(11, Codigo, segunda, ""));
        }
    }
}
