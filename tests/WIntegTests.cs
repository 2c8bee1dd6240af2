/*
 * Runs WInteg's Boleto against a Firebird store database to produce the pipe-separated sale and
 * cancellation files that the SAT service reads. Loja sets the current folder, writes the store's
 * ATWCFG.INI whose PATH selects the database folder, and hands Boleto the shared Util._SatCfg. The
 * generated cfe.sat or cfecanc.sat appears in that current folder. One test inserts its own rows
 * through Executa to check the tax regime, buyer and payment rules.
 */
using System;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using WInteg;
using Xunit;
using Util = SATLib.Util;

namespace Tests
{
    /// <summary>
    /// Boleto against the store database that 003_WInteg/banco/prepara.sh creates (make test runs it).
    /// </summary>
    public class WIntegTests
    {
        public const string PastaBanco = "/var/lib/firebird/3.0/data/";

        /// <summary>Store pLoja's ATWCFG.INI, read from C:/ATMALOJA/ below the current folder (MONO_IOMAP=all).</summary>
        public static Boleto Loja(string dir, int pLoja, string pPath)
        {
            Environment.CurrentDirectory = dir;
            // The store number is padded to three digits, so store 1 reads
            // C:/ATMALOJA/001/ATWCFG.INI.
            string pasta = dir + "C:/ATMALOJA/" + pLoja.ToString("000");
            Directory.CreateDirectory(pasta);
            File.WriteAllText(pasta + "/ATWCFG.INI", "[SERVIDOR]\r\nNOME=localhost\r\nPATH=" + pPath + "\r\n");
            return new Boleto(pLoja) { Config = Util._SatCfg };
        }

        private static void Executa(FbConnection con, string sql, params object[] valores)
        {
            using (var cmd = new FbCommand(sql, con))
            {
                // Values bind in order to @p0, @p1 and so on, matching the placeholders in sql.
                for (int i = 0; i < valores.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void IniFile_le_chave_da_secao_certa()
        {
            string dir = Ambiente.Novo();
            File.WriteAllText(dir + "ATWCFG.INI", "[OUTRA]\r\nNOME=errado\r\n\r\n[SERVIDOR]\r\nnome = localhost\r\nPATH=/var/lib/firebird/\r\n");
            var ini = new IniFile(dir + "ATWCFG.INI");
            // Section and key match regardless of case, and spaces around '=' are ignored. A key
            // in another section is not picked up.
            Assert.Equal("localhost", ini.IniReadValue("SERVIDOR", "NOME"));
            Assert.Equal("/var/lib/firebird/", ini.IniReadValue("servidor", "PATH"));
            // A missing key and a missing file both give an empty string rather than an exception.
            Assert.Equal("", ini.IniReadValue("SERVIDOR", "PORTA"));
            Assert.Equal("", new IniFile(dir + "falta.ini").IniReadValue("SERVIDOR", "NOME"));
        }

        [Fact]
        public void Arquivo_de_venda_do_exemplo()
        {
            string dir = Ambiente.Novo();
            Assert.True(Loja(dir, 1, PastaBanco).geraArquivoVendaSat("1001"));

            // The three items net 31.80 + 4.50 + 10.50 = 46.80. Less the 1.00 subtotal discount,
            // that is 45.80, the total that reappears in the cancellation file. The two payments
            // add up to 50.80.
            Assert.Equal(
                "infCFe|0.06|Obrigado pela preferencia\r\n" +
                "Trib aprox R$: 7.93 Fed, 7.3 Est e 0 Mun\r\n" +
                "Fonte IBPT/FECOMERCIO SP 26.2.A\r\n" +
                "ide|12345678|SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT\r\n" +
                "emit|11111111000191|111111111111|||N\r\n" +
                "dest||12345678909|\r\n" +
                "DescAcrEntr|1.00|\r\n" +
                "total|\r\n" +
                "det|1|7891000100103|7891000100103|CAFE TORRADO 500G|09012100|5102|UN|2.0000|15.90|A||\r\n" +
                "ICMS00|0|00|18.00\r\nPISAliq|01|31.80|0.0165\r\nCOFINSAliq|01|31.80|0.0760\r\n" +
                "det|2|7896000200201|7896000200201|ACUCAR CRISTAL 1KG|17019900|5102|KG|1.0000|4.99|A|0.49|\r\n" +
                "ICMS40|0|40\r\nPISNT|04\r\nCOFINSNT|04\r\n" +
                "det|3|7894900011517|7894900011517|REFRIGERANTE 2L|22021000|5102|UN|3.0000|3.50|A||\r\n" +
                "ICMS00|2|00|18.00\r\nPISOutr|03|||3.0000|0.1200\r\nCOFINSOutr|03|||3.0000|0.5500\r\n" +
                "MP|01|35.00|\r\nMP|03|15.80|\r\n",
                File.ReadAllText(dir + "cfe.sat"));
        }

        [Fact]
        public void Arquivo_de_cancelamento_do_exemplo()
        {
            string dir = Ambiente.Novo();
            Assert.True(Loja(dir, 1, PastaBanco).geraArquivoCancelamentoSat("1001"));

            Assert.Equal("35261211111111000191599000040190000011464385|12345678909||35261211111111000191599000040190000011464385|20261213105936|45.80|12345678909|XHxVPDVCs/VIMb3P+UUMQN3z2usPyZ7WS/pwYCga/Ic=",
                File.ReadAllText(dir + "cfecanc.sat"));
        }

        [Fact]
        public void INI_da_loja_decide_o_banco_lido()
        {
            string dir = Ambiente.Novo();
            string outraPasta = dir + "sem-banco/";
            // Store 3's INI points at a folder with no database, so the connection error names
            // that path and no sale file is left behind.
            var e = Assert.Throws<FbException>(() => Loja(dir, 3, outraPasta).geraArquivoVendaSat("1001"));
            Assert.Contains(outraPasta + "ATMALOJA.FDB", e.Message);
            Assert.False(File.Exists(dir + "cfe.sat"));
        }

        [Fact]
        public void Regras_das_consultas_CNPJ_Simples_Nacional_e_formas_de_pagamento()
        {
            string dir = Ambiente.Novo();
            using (var con = new FbConnection("User=SYSDBA;Password=<DB_PASSWORD>;Database=" + PastaBanco + "ATMALOJA.FDB;DataSource=localhost;Charset=NONE"))
            {
                con.Open();
                // Rows for key 2001 and store 2 are removed first, item and link rows before the
                // boleto, so the test can run again on the same database.
                foreach (string tabela in new[] { "tblitensboleto where chave", "tblboletosat where chaveboleto", "tblboleto where chave" })
                    Executa(con, "delete from " + tabela + " = @p0", 2001);
                Executa(con, "delete from tblloja where codloja = @p0", 2);
                // Store 2 has codigo_regime_tributario 1, which switches the item taxes to the
                // ICMSSN, PISSN and COFINSSN records.
                Executa(con, "insert into tblloja (codloja, cnpj, inscricaoestadual, codigo_regime_tributario, uf) values (@p0, @p1, @p2, @p3, @p4)", 2, "22333444000155", "222222222222", 1, "SP");
                // Payment forms 2, 4 and 5 come out as MP codes 02, 04 and 99. desccomercial 0.50
                // fills the second DescAcrEntr field.
                Executa(con, "insert into tblboleto (modulo_sistema, loja, chave, cpf_cnpj, desccomercial, formapgto1, valorpgto1, formapgto2, valorpgto2, formapgto3, valorpgto3) values ('V', @p0, @p1, @p2, @p3, 2, @p4, 4, @p5, 5, @p6)",
                    2, 2001, "11222333000181", 0.50m, 10.00m, 5.00m, 12.40m);
                Executa(con, "insert into tblitensboleto (modulo_sistema, loja, chave, seq, produto, descr_completa, unidademedida, qtde_pecas, precounit, precototal) values ('V', @p0, @p1, @p2, @p3, @p4, 'UN', @p5, @p6, @p7)",
                    2, 2001, 1, "7891000100103", "CAFE", 1m, 15.90m, 15.90m);
                // The item discount is stored as a negative value (-0.60) and must appear as 0.60
                // in the det record.
                Executa(con, "insert into tblitensboleto (modulo_sistema, loja, chave, seq, produto, descr_completa, unidademedida, qtde_pecas, precounit, precototal, descascitem) values ('V', @p0, @p1, @p2, @p3, @p4, 'UN', @p5, @p6, @p7, @p8)",
                    2, 2001, 2, "7894900011517", "REFRIGERANTE", 3m, 3.50m, 10.50m, -0.60m);
                Executa(con, "insert into tblboletosat (chaveboleto, chavecfesat, qrcode) values (@p0, @p1, @p2)", 2001, "CHAVE2001", "QR2001");
            }
            Boleto boleto = Loja(dir, 2, PastaBanco);

            boleto.geraArquivoVendaSat("2001");
            boleto.geraArquivoCancelamentoSat("2001");

            string venda = File.ReadAllText(dir + "cfe.sat");
            // A 14-digit buyer document goes into the first dest field, whereas the sample sale's
            // CPF went into the second.
            Assert.Contains("dest|11222333000181||\r\n", venda);
            Assert.Contains("DescAcrEntr||0.50\r\n", venda);
            Assert.Contains("ICMSSN102|0|102\r\nPISSN|49\r\nCOFINSSN|49\r\n", venda);
            Assert.Contains("|UN|3.0000|3.50|A|0.60|\r\nICMSSN900|2|900|2.56\r\nPISSN|49\r\nCOFINSSN|49\r\n", venda);
            Assert.EndsWith("MP|02|10.00|\r\nMP|04|5.00|\r\nMP|99|12.40|\r\n", venda);
            // With a tblboletosat row, the cancellation line is that row's key, an empty CPF
            // field, the buyer's CNPJ and that row's QR text.
            Assert.Equal("CHAVE2001||11222333000181|QR2001", File.ReadAllText(dir + "cfecanc.sat"));
        }

        [Fact]
        public void toNumeric_formata_numero_guardado_como_texto()
        {
            var cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under pt-BR the comma is the decimal separator, so the text parses and is
                // rewritten with a dot and the requested two decimals.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
                Assert.Equal("1234.50", "1234,5".toNumeric(2));
                Assert.Equal("", "".toNumeric(2));
            }
            finally
            {
                // Restoring the culture keeps the change from leaking into other tests on this
                // thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = cultura;
            }
        }
    }
}
