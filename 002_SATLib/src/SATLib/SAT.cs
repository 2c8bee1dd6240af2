/*
 * Turns CFe and CFeCanc objects into XML strings with XmlSerializer, and converts XML documents to
 * JSON with Json.NET. CFe and CFeCanc are the serialized root types. Their constructors create the
 * nested infCFe so callers can fill fields straight away, and CFe also presets versaoDadosEnt.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SATLib
{
    public class SAT
    {
        public SAT()
        {
            OptantesSimplesNacional = false;
        }

        /// <summary>
        /// Set to false in the constructor; no method in this class reads it.
        /// </summary>
        public bool OptantesSimplesNacional { get; set; }

        /// <summary>
        /// Produces XML without a declaration. OmitXmlDeclaration drops the &lt;?xml?&gt; header,
        /// and the empty prefix/namespace pair stops the serializer adding xsi and xsd namespace
        /// attributes. The text is then passed through Util.AjustaString.
        /// </summary>
        public string SerializaXml(SATLib.CFe pClasse)
        {
            XmlSerializer serializer = new XmlSerializer(typeof (SATLib.CFe));


            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;

            // http://stackoverflow.com/questions/3300074/net-xml-serialization-removing-namespaces-added-by-xmlserializer
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            var textWriter = new StringWriter();
            XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings);

            serializer.Serialize(xmlWriter, pClasse, ns);

            return Util.AjustaString(textWriter.ToString());
        }


        /// <summary>
        /// Follows the same output rules as SerializaXml, for the cancellation root element
        /// CFeCanc.
        /// </summary>
        public string SerializaXmlCanc(SATLib.CFeCanc pClasse)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SATLib.CFeCanc));


            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;

            // http://stackoverflow.com/questions/3300074/net-xml-serialization-removing-namespaces-added-by-xmlserializer
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            var textWriter = new StringWriter();
            XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings);

            serializer.Serialize(xmlWriter, pClasse, ns);

            return Util.AjustaString(textWriter.ToString());
        }

        /// <summary>
        /// Unlike SerializaXml, this keeps the XML declaration and skips Util.AjustaString. The
        /// declaration reports utf-8 because Utf8StringWriter overrides StringWriter's UTF-16
        /// encoding.
        /// </summary>
        public string SerializaXml2(SATLib.CFe pClasse)
        {
            var serializer = new XmlSerializer(typeof(SATLib.CFe));
            string XMLResults;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty);
            using (var sutf16 = new Utf8StringWriter())
            {
                serializer.Serialize(sutf16, pClasse, ns);
                XMLResults = sutf16.ToString();
            }
            return XMLResults;
        }

        /// <summary>
        /// Converts the whole document, root element included, using Json.NET's XML-to-JSON
        /// mapping.
        /// </summary>
        public string XmlToJson(XmlDocument pXml)
        {
            return JsonConvert.SerializeXmlNode(pXml);
        }

        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

    }

    [XmlRoot("CFeCanc")]
    public class CFeCanc
    {
        public CFeCanc()
        {
            this.infCFe = new infCFeCanc();
        }
        [XmlElement(ElementName = "infCFe")]
        public infCFeCanc infCFe { get; set; }
    }



    [XmlRoot("CFe")]
    public class CFe
    {
        /// <summary>
        /// Creating infCFe first keeps it non-null before inicializaDefaults writes versaoDadosEnt
        /// into it.
        /// </summary>
        public CFe()
        {
            this.infCFe = new infCFe();

            inicializaDefaults();
        }

        private void inicializaDefaults()
        {
            this.infCFe.versaoDadosEnt = "0.07";
        }

        public infCFe infCFe { get; set; }
    }

}
