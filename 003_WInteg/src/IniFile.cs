using System;
using System.IO;

namespace WInteg
{
    /// <summary>
    /// Reads values from an INI file: [section] headers and key=value lines. Section and key
    /// names match without regard to case; a missing file, section or key reads as "".
    /// </summary>
    public class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public string IniReadValue(string Section, string Key)
        {
            string[] linhas;
            try
            {
                linhas = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return "";
            }

            string secao = null;
            foreach (string linha in linhas)
            {
                string texto = linha.Trim();
                if (texto.StartsWith("[") && texto.EndsWith("]"))
                {
                    secao = texto.Substring(1, texto.Length - 2).Trim();
                    continue;
                }

                int igual = texto.IndexOf('=');
                if (igual > 0 && string.Equals(secao, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(texto.Substring(0, igual).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                    return texto.Substring(igual + 1).Trim();
            }
            return "";
        }
    }
}
