/*
 * Sets up each test's working folder and the library-wide configuration. Novo creates a uniquely
 * named temporary folder and points every directory of a new SatCfg at it. It then stores that
 * SatCfg in the static Util._SatCfg, replacing whatever the previous test left there.
 */
using System;
using System.IO;
using SATLib;

namespace Tests
{
    /// <summary>
    /// A fresh folder with a SatCfg whose folders lie inside it, set as SATLib.Util._SatCfg.
    /// </summary>
    public static class Ambiente
    {
        public static string Novo()
        {
            // The trailing "/" is needed because paths are built by plain concatenation, as in dir
            // + "imp.ini".
            string dir = Path.Combine(Path.GetTempPath(), "cfesat-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            Util._SatCfg = new SatCfg
            {
                versaoDadosEnt = "0.07",
                DiretorioIntegracao = dir,
                DiretorioLog = dir,
                DiretorioBackupXmlCFe = dir,
                CNPJContribuinte = "11111111000191",
                CNPJSH = "22222222000191",
                CodigoVinculacao = "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT",
                NumeroCaixa = "001",
                FabricanteSAT = "Emulador",
                codigoDeAtivacao = "12345678",
                Impressao = "N"
            };
            return dir;
        }
    }
}
