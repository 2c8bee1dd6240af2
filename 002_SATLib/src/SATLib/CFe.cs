/*
 * Describes the sale document as a tree of plain classes that XmlSerializer turns into XML and
 * back. Each property becomes a child element named after the property, and properties marked
 * XmlAttribute become attributes of their parent. infCFe is the root and creates most of its
 * children up front, so callers can fill nested values without null checks. entrega is left null
 * and so is left out of the output until set. Every amount and code is a string, so the text
 * written is exactly what the caller stored, with no number formatting done here.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SATLib
{
    public class infCFe
    {
        /// <summary>
        /// Because these objects are never null, each one is written as an element even when none
        /// of its fields were set.
        /// </summary>
        public infCFe()
        {
            det = new List<det>();
            ide = new ide();
            emit = new emit();
            dest = new dest();
            total = new total();
            pgto = new pgto();
            infAdic = new infAdic();
        }

        /// <summary>
        /// versaoDadosEnt and Id are written as attributes of the root element, not as child
        /// elements.
        /// </summary>
        [XmlAttribute] public string versaoDadosEnt { get; set; }

        [XmlAttribute] public string Id { get; set; }

        public ide ide { get; set; }

        public emit emit { get; set; }

        public dest dest { get; set; }

        public entrega entrega { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as its own sibling det element with no wrapping
        /// element, so an empty list writes nothing.
        /// </summary>
        [XmlElement(IsNullable = true)] public List<det> det { get; set; }

        public total total { get; set; }

        public pgto pgto { get; set; }

        /// <summary>
        /// IsNullable makes a null infAdic come out as an element marked xsi:nil instead of being
        /// dropped.
        /// </summary>
        [XmlElement(IsNullable = true)] public infAdic infAdic { get; set; }
    }

    public class ide
    {
        public string CNPJ { get; set; }

        public string signAC { get; set; }

        public string numeroCaixa { get; set; }

        public string nserieSAT { get; set; }

        public string nCFe { get; set; }

        public string cUF { get; set; }

        public string dEmi { get; set; }

        public string hEmi { get; set; }

        public string assinaturaQRCODE { get; set; }
    }

    /// <summary>
    /// All three are optional, but an empty dest is still written as an empty element, because
    /// infCFe always creates one.
    /// </summary>
    public class dest
    {
        //Opcional
        public string CNPJ { get; set; }

        //Opcional
        public string CPF { get; set; }

        //Opcional
        public string xNome { get; set; }
    }

    public class obsFiscoDet
    {
        /// <summary>
        /// xCampoDet is written as an attribute of obsFiscoDet, while xTextoDet is written as its
        /// child element.
        /// </summary>
        [XmlAttribute] public string xCampoDet { get; set; }

        public string xTextoDet { get; set; }
    }

    public class ICMS00
    {
        public string Orig { get; set; }

        public string CST { get; set; }

        public string pICMS { get; set; }
    }

    public class ICMS40
    {
        public string Orig { get; set; }

        public string CST { get; set; }
    }

    public class ICMSSN102
    {
        public string Orig { get; set; }

        public string CSOSN { get; set; }
    }

    public class ICMSSN900
    {
        public string Orig { get; set; }

        public string CSOSN { get; set; }

        public string pICMS { get; set; }
    }

    /// <summary>
    /// Properties left null are omitted, so assigning just one of these groups emits only that
    /// group inside PIS.
    /// </summary>
    public class PIS
    {
        public PISAliq PISAliq { get; set; }

        public PISQtde PISQtde { get; set; }

        public PISNT PISNT { get; set; }

        public PISSN PISSN { get; set; }

        public PISOutr PISOutr { get; set; }
    }

    public class PISNT
    {
        public string CST { get; set; }
    }

    public class PISSN
    {
        public string CST { get; set; }
    }

    /// <summary>
    /// Same shape as PIS: set one group and leave the rest null to emit only that one.
    /// </summary>
    public class COFINS
    {
        public COFINSAliq COFINSAliq { get; set; }

        public COFINSQtde COFINSQtde { get; set; }

        public COFINSNT COFINSNT { get; set; }

        public COFINSSN COFINSSN { get; set; }

        public COFINSOutr COFINSOutr { get; set; }
    }

    public class COFINSNT
    {
        public string CST { get; set; }
    }

    public class COFINSSN
    {
        public string CST { get; set; }
    }

    /// <summary>
    /// total has no constructor, so DescAcrEntr and ICMSTot start null and are omitted until they
    /// are assigned.
    /// </summary>
    public class total
    {
        public DescAcrEntr DescAcrEntr { get; set; }

        public string vCFeLei12741 { get; set; } //Opcional

        public string vCFe { get; set; }

        public ICMSTot ICMSTot { get; set; }
    }

    public class ICMSTot
    {
        public string vProd { get; set; }

        public string vDesc { get; set; } // Opcional

        public string vOutro { get; set; } // Opcional
    }

    //Opcional
    public class DescAcrEntr
    {
        public string vDescSubtot { get; set; }

        public string vAcresSubtot { get; set; }
    }

    /// <summary>
    /// The list is created here so payments can be added directly, and each entry is written as its
    /// own MP element.
    /// </summary>
    public class pgto
    {
        public pgto()
        {
            MP = new List<MP>();
        }

        [XmlElement(IsNullable = true)] public List<MP> MP { get; set; }

        public string vTroco { get; set; } //Opcional
    }

    public class MP
    {
        public string cMP { get; set; }

        public string vMP { get; set; }

        // Bandeira do C. de Credito/Debito
        public string cAdmC { get; set; } //Opcional

        //Nome dos meios de pagamento de acordo com a tabela 3.7.10.2.3 da versão 0.07 da ER do SAT
        public string getNomeForma()
        {
            // Codes must match exactly, so "1" or " 01" fall through to the default. This is a
            // method, so XmlSerializer ignores it and the name never reaches the XML.
            switch (cMP)
            {
                case "01":
                    return "Dinheiro";
                case "02":
                    return "Cheque";
                case "03":
                    return "Cartao de Credito";
                case "04":
                    return "Cartao de Debito";
                case "05":
                    return "Credito Loja";
                case "10":
                    return "Vale Alimentacao";
                case "11":
                    return "Vale Refeicao";
                case "12":
                    return "Vale Presente";
                case "13":
                    return "Vale Combustivel";
                case "15":
                    return "Boleto Bancário";
                case "16":
                    return "Depósito Bancário";
                case "17":
                    return "Pagamento Instantâneo (PIX)";
                case "18":
                    return "Transferência bancária, Carteira Digital";
                case "19":
                    return "Programa de fidelidade, Cashback, Crédito Virtual";
                case "90":
                    return "Sem pagamento";
                case "99":
                    return "Outros";
                // Unlisted codes, and a null cMP, return an empty string rather than throwing.
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// infAdic has no constructor, so obsFisco starts null and writes nothing until a list is
    /// assigned.
    /// </summary>
    public class infAdic
    {
        public string infCpl { get; set; } //Opcional

        [XmlElement(IsNullable = true)] public List<obsFisco> obsFisco { get; set; }
    }

    public class obsFisco
    {
        [XmlAttribute] public string xCampo { get; set; }

        public string xTexto { get; set; }
    }
}
