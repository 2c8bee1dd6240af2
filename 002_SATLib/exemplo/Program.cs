using System;
using System.IO;
using SATLib;

namespace ExemploSATLib
{
    /// <summary>
    /// SATLib's short example: prints a text, a text file and a CF-e XML file through Impressao on
    /// the printer model, port and speed given, with a Mensagem subscriber told of the sale receipt.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("uso: ExemploSATLib.exe <modelo> <porta> <velocidade> <arquivo-texto> <cfe.xml>");
                Console.WriteLine("modelos: " + string.Join(", ", Enum.GetNames(typeof(Impressao.Modelo))));
                return 1;
            }

            string pasta = Path.GetFullPath(".") + Path.DirectorySeparatorChar;
            Util._SatCfg = new SatCfg { DiretorioLog = pasta, DiretorioIntegracao = pasta, DiretorioBackupXmlCFe = pasta };

            var token = Publicacao.messageHub.Subscribe<Mensagem>(m => Console.WriteLine("Assinante: extrato de venda impresso por " + m.Sender.GetType().Name));

            var impressao = new Impressao((Impressao.Modelo)Enum.Parse(typeof(Impressao.Modelo), args[0]), args[1], args[2]);
            impressao.imprimeTexto("Exemplo SATLib: texto livre");
            Console.WriteLine("Texto impresso.");
            impressao.imprimeTextoArquivo(args[3]);
            Console.WriteLine("Arquivo de texto impresso: " + args[3]);
            impressao.imprimeCFePorPathXML(args[4]);
            Console.WriteLine("CF-e impresso do XML: " + args[4]);
            impressao.imprimeExtratoVendaSat(Util.FromXml<CFe>(Util.XmlToString(args[4])));
            Console.WriteLine("Extrato de venda impresso.");

            Publicacao.messageHub.Unsubscribe<Mensagem>(token);
            return 0;
        }
    }
}
