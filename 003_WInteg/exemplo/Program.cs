using System;
using System.IO;
using SATLib;
using WInteg;

namespace ExemploWInteg
{
    /// <summary>
    /// WInteg's short example: writes the sale file (cfe.sat) or the cancellation file
    /// (cfecanc.sat) of one sale of the store's database into SatCfg's integration folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4 || (args[2] != "venda" && args[2] != "cancelamento"))
            {
                Console.WriteLine("uso: ExemploWInteg.exe <SatCfg.xml> <loja> venda|cancelamento <chave>");
                return 1;
            }

            SatCfg cfg = Util.FromXml<SatCfg>(File.ReadAllText(args[0]));
            Directory.CreateDirectory(cfg.DiretorioIntegracao);
            var boleto = new Boleto(Convert.ToInt32(args[1])) { Config = cfg };
            if (args[2] == "venda")
                boleto.geraArquivoVendaSat(args[3]);
            else
                boleto.geraArquivoCancelamentoSat(args[3]);

            string arquivo = cfg.DiretorioIntegracao + (args[2] == "venda" ? "cfe.sat" : "cfecanc.sat");
            Console.WriteLine(arquivo + ":");
            Console.WriteLine(File.ReadAllText(arquivo));
            return 0;
        }
    }
}
