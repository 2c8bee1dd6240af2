using System;

namespace Servico
{
    public static class Program
    {
        /// <summary>
        /// Servico &lt;SatCfg xml&gt;: starts the SAT service and runs until the process ends.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("uso: Servico.exe <SatCfg.xml>");
                return 1;
            }
            new ServicoCFe(args[0]).Executa();
            return 0;
        }
    }
}
