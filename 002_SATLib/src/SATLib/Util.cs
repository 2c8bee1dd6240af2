/*
 * Gathers static helpers used across the library: a daily log file, XML and Base64 conversion,
 * text clean-up and formatting, a state-code lookup, and a marker file around printing. Log,
 * AvisaInicioImpressao and AvisaFimImpressao read their directories from _SatCfg, so that field
 * must be assigned before any of them runs; otherwise they throw NullReferenceException. Before
 * writing, Log and AvisaInicioImpressao poll IsFileOpen in a short sleep loop to wait for another
 * writer to finish.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SATLib
{
    public static class Util
    {
        /// <summary>
        /// The directory values are put directly in front of file names, so each one must end with
        /// a path separator.
        /// </summary>
        public static SatCfg _SatCfg;

        /// <summary>
        /// When true, Log also echoes each entry to the console.
        /// </summary>
        public static bool _Debug;

        public static void Log(string pStr)
        {
            // The name embeds the current year, month and day as eight digits, giving one file per
            // day that rolls over at local midnight.
            var nomeArquivoLog = "Log_I_" + string.Format("{0:yyyyMMdd}", DateTime.Now) + ".txt";
            // Waits up to two seconds for the file to be free; a file still locked, or a folder
            // that is missing, then makes the StreamWriter below throw.
            for (var espera = 0; espera < 100 && IsFileOpen(_SatCfg.DiretorioLog + nomeArquivoLog); espera++)
                System.Threading.Thread.Sleep(20);

            using (var sw = new StreamWriter(_SatCfg.DiretorioLog + nomeArquivoLog, true))
            {
                // Each entry starts with the local time to the second, followed by the message and
                // a line break.
                sw.Write(DateTime.Now.ToString("HH:mm:ss") + ": " + pStr);
                sw.WriteLine();
                sw.Close();
            }

            if (_Debug) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + ": " + pStr);
        }

        /// <summary>
        /// Any failure, whether a malformed document or a null string, is caught and default(T) is
        /// returned. For reference types a null result therefore means the parse failed.
        /// </summary>
        public static T FromXml<T>(string xml)
        {
            var result = default(T);

            try
            {
                using (TextReader reader = new StringReader(xml))
                    try
                    {
                        result = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                    }
                    catch (InvalidOperationException)
                    {
                    }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns the whole file as text; read errors, such as a missing file, reach the caller
        /// unchanged.
        /// </summary>
        public static String XmlToString(String pPathXml)
        {
            try
            {
                return File.ReadAllText(pPathXml);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever opening for write fails, whatever the cause, including a missing
        /// folder or denied access. File.OpenWrite also creates the file when it is absent, so a
        /// call can leave an empty file behind.
        /// </summary>
        public static bool IsFileOpen(string filePath)
        {
            var result = false;
            try
            {
                File.OpenWrite(filePath).Close();
            }
            catch
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reads the decoded bytes as UTF-8. Invalid Base64 throws FormatException, and null throws
        /// ArgumentNullException.
        /// </summary>
        public static string decodificaBase64(this string pStrCodificada)
        {
            var decbuff = Convert.FromBase64String(pStrCodificada);
            return Encoding.UTF8.GetString(decbuff, 0, decbuff.Length);
        }

        public static string AjustaString(this string str)
        {
            return str;
        }

        /// <summary>
        /// Replaces each accented letter with the letter at the same index in the second string, so
        /// the two strings must stay equal in length. For example, "Ação" becomes "Acao". Letters
        /// not listed stay as they are, and a null input throws.
        /// </summary>
        public static string RemoveDiacritics(this string texto)
        {
            var com_acentos = "ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç";
            var sem_acentos = "AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc";

            for (var i = 0; i < com_acentos.Length; i++)
                texto = texto.Replace(com_acentos[i].ToString(), sem_acentos[i].ToString());

            return texto;
        }

        public static string NullToEmpty(this string texto)
        {
            return texto ?? "";
        }

        /// <summary>
        /// Inserts a space after every fourth character. Each insert shifts the rest of the string
        /// right by one, which is why the positions step by five. A 44-character value comes out as
        /// eleven groups of four with ten spaces. Input shorter than 40 characters throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string formataNumCFeEspacos(this string pnCFe)
        {
            return pnCFe.Insert(4, " ").Insert(9, " ").Insert(14, " ").Insert(19, " ").Insert(24, " ").Insert(29, " ")
                .Insert(34, " ").Insert(39, " ").Insert(44, " ").Insert(49, " ");
        }

        /// <summary>
        /// Unknown codes and null return an empty string rather than throwing.
        /// </summary>
        public static string UFIbge(string pCod)
        {
            switch (pCod)
            {
                case "11":
                    return "RO";
                case "12":
                    return "AC";
                case "13":
                    return "AM";
                case "14":
                    return "RR";
                case "15":
                    return "PA";
                case "16":
                    return "AP";
                case "17":
                    return "TO";
                case "21":
                    return "MA";
                case "22":
                    return "PI";
                case "23":
                    return "CE";
                case "24":
                    return "RN";
                case "25":
                    return "PB";
                case "26":
                    return "PE";
                case "27":
                    return "AL";
                case "28":
                    return "SE";
                case "29":
                    return "BA";
                case "31":
                    return "MG";
                case "32":
                    return "ES";
                case "33":
                    return "RJ";
                case "35":
                    return "SP";
                case "41":
                    return "PR";
                case "42":
                    return "SC";
                case "43":
                    return "RS";
                case "50":
                    return "MS";
                case "51":
                    return "MT";
                case "52":
                    return "GO";
                case "53":
                    return "DF";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the character with the given UTF-16 code as a one-character string, so 65 gives
        /// "A". Values outside 0 to 65535 throw OverflowException.
        /// </summary>
        public static string chr(int pCharCode)
        {
            return Convert.ToChar(pCharCode).ToString();
        }

        /// <summary>
        /// Appends an empty line to imp.ini in the integration folder, creating the file when
        /// absent. The file then exists from this call until AvisaFimImpressao deletes it.
        /// </summary>
        public static void AvisaInicioImpressao()
        {
            var nomeArq = "imp.ini";

            for (var espera = 0; espera < 100 && IsFileOpen(_SatCfg.DiretorioIntegracao + nomeArq); espera++)
                System.Threading.Thread.Sleep(20);

            using (var sw = new StreamWriter(_SatCfg.DiretorioIntegracao + nomeArq, true))
            {
                sw.WriteLine();
                sw.Close();
            }
        }

        public static void AvisaFimImpressao()
        {
            var nomeArq = "imp.ini";
            // The existence check turns a call without a prior AvisaInicioImpressao into a no-op.
            if (File.Exists(_SatCfg.DiretorioIntegracao + nomeArq)) File.Delete(_SatCfg.DiretorioIntegracao + nomeArq);
        }
    }
}
