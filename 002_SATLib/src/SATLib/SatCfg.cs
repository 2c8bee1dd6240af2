/*
 * Holds the library's settings as one flat object and writes them to disk as XML. The Order values
 * fix the sequence of elements in the written file, however the properties are arranged in the
 * class. Util keeps the loaded instance in a static field and joins its directory values to file
 * names by plain string concatenation, so those values need a trailing path separator.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SATLib
{
    public class SatCfg
    {
        [XmlElement(Order = 1)] public string versaoDadosEnt { get; set; }

        [XmlElement(Order = 2)] public string DiretorioIntegracao { get; set; }

        [XmlElement(Order = 3)] public string DiretorioLog { get; set; }

        [XmlElement(Order = 4)] public string DiretorioBackupXmlCFe { get; set; }

        [XmlElement(Order = 5)] public string CNPJContribuinte { get; set; }

        [XmlElement(Order = 6)] public string IE { get; set; }

        [XmlElement(Order = 7)] public string CNPJSH { get; set; }

        [XmlElement(Order = 8)] public string CodigoVinculacao { get; set; }

        [XmlElement(Order = 9)] public string NumeroCaixa { get; set; }

        [XmlElement(Order = 10)] public string FabricanteSAT { get; set; }

        [XmlElement(Order = 11)] public string codigoDeAtivacao { get; set; }

        [XmlElement(Order = 12)] public string Impressao { get; set; }

        [XmlElement(Order = 13)] public string FabricanteImpressora { get; set; }

        [XmlElement(Order = 14)] public string PortaImpressora { get; set; }

        [XmlElement(Order = 15)] public string VelocidadeImpressora { get; set; }

        [XmlElement(Order = 16)] public string ServidorSat { get; set; }

        [XmlElement(Order = 17)] public string TipoImpressora { get; set; }

        [XmlElement(Order = 18)] public string Auditoria { get; set; }

        /// <summary>
        /// Serializes pClasse rather than this instance, so any SatCfg may be passed. The output
        /// has no XML declaration, uses two-space indentation and has line breaks normalized to
        /// CRLF.
        /// </summary>
        public void SerializaXml(SatCfg pClasse, String pPath)
        {
            XmlSerializer s = new XmlSerializer(typeof(SatCfg));
            XmlWriterSettings wSettings = new XmlWriterSettings();
            wSettings.OmitXmlDeclaration = true;
            wSettings.Indent = true;
            wSettings.IndentChars = "  ";
            wSettings.NewLineChars = "\r\n";
            wSettings.NewLineHandling = NewLineHandling.Replace;
            // Mapping the empty prefix to the empty namespace keeps the serializer from adding xsi
            // and xsd namespace declarations to the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            StringWriter sw = new StringWriter();
            XmlWriter writer = XmlWriter.Create(sw, wSettings);
            s.Serialize(writer, pClasse, ns);
            // Deleting first and then opening in append mode turns the write into a full
            // replacement of any earlier file at pPath.
            if (File.Exists(pPath))
            {
                File.Delete(pPath);
            }

            StreamWriter sW = new StreamWriter(pPath, true);
            sW.Write(sw.ToString());
            sW.Close();
        }
    }
}
