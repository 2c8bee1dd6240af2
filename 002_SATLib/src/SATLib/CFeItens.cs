/*
 * Holds the emitter, item, product and tax blocks that LeVenda fills from cfe.sat and that are
 * serialized into the CF-e sent to the SAT. Every value is a string, so amounts and codes go out
 * exactly as the text read from the file, with no formatting or rounding. Each item is a det with
 * one prod and one imposto, whose ICMS, PIS and COFINS hold the group chosen for that item.
 */
using System.Xml.Serialization;

namespace SATLib
{
    /// <summary>
    /// The remaining CF-e blocks. Properties are declared in the element order of the SAT layout,
    /// which is the order the serializer writes them; a null property is left out.
    /// </summary>
    public class emit
    {
        public string CNPJ { get; set; }

        public string xNome { get; set; }

        public string xFant { get; set; }

        public enderEmit enderEmit { get; set; }

        public string IE { get; set; }

        public string IM { get; set; }

        public string cRegTribISSQN { get; set; }

        public string indRatISSQN { get; set; }
    }

    public class enderEmit
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public string xMun { get; set; }
    }

    //Opcional
    public class entrega
    {
    }

    /// <summary>
    /// The constructor creates prod and imposto, but imposto's ICMS, PIS and COFINS stay null until
    /// set; LeVenda replaces both objects anyway.
    /// </summary>
    public class det
    {
        public det()
        {
            prod = new prod();
            imposto = new imposto();
        }

        /// <summary>
        /// Serialized as an attribute of det rather than a child element, and taken as written in
        /// the det record.
        /// </summary>
        [XmlAttribute] public string nItem { get; set; }

        public prod prod { get; set; }

        public imposto imposto { get; set; }
    }

    public class prod
    {
        public string cProd { get; set; }

        public string cEAN { get; set; }

        public string xProd { get; set; }

        public string NCM { get; set; }

        public string CFOP { get; set; }

        public string uCom { get; set; }

        public string qCom { get; set; }

        public string vUnCom { get; set; }

        /// <summary>
        /// vProd, vRatDesc and vRatAcr have no field in the cfe.sat det record, so items built by
        /// LeVenda leave them null.
        /// </summary>
        public string vProd { get; set; }

        public string indRegra { get; set; }

        public string vDesc { get; set; } //Opcional

        public string vOutro { get; set; } //Opcional

        public string vRatDesc { get; set; }

        public string vRatAcr { get; set; }
    }

    public class imposto
    {
        public string vItem12741 { get; set; } //Opcional

        public ICMS ICMS { get; set; }

        public PIS PIS { get; set; }

        public COFINS COFINS { get; set; }
    }

    /// <summary>
    /// Only one group is filled for an item; the others stay null and are left out.
    /// </summary>
    public class ICMS
    {
        public ICMS00 ICMS00 { get; set; }

        public ICMS40 ICMS40 { get; set; }

        public ICMSSN102 ICMSSN102 { get; set; }

        public ICMSSN900 ICMSSN900 { get; set; }
    }

    /// <summary>
    /// Filled from the record of the same name; a second such record for the same item replaces the
    /// first.
    /// </summary>
    public class PISAliq
    {
        public string CST { get; set; }

        public string vBC { get; set; }

        public string pPIS { get; set; }
    }

    public class PISQtde
    {
        public string CST { get; set; }

        public string qBCProd { get; set; }

        public string vAliqProd { get; set; }
    }

    /// <summary>
    /// The Outr groups carry both the value base and the quantity base; LeVenda fills all five
    /// fields from record positions 1 to 5, the same for COFINSOutr.
    /// </summary>
    public class PISOutr
    {
        public string CST { get; set; }

        public string vBC { get; set; }

        public string pPIS { get; set; }

        public string qBCProd { get; set; }

        public string vAliqProd { get; set; }
    }

    public class COFINSAliq
    {
        public string CST { get; set; }

        public string vBC { get; set; }

        public string pCOFINS { get; set; }
    }

    public class COFINSQtde
    {
        public string CST { get; set; }

        public string qBCProd { get; set; }

        public string vAliqProd { get; set; }
    }

    public class COFINSOutr
    {
        public string CST { get; set; }

        public string vBC { get; set; }

        public string pCOFINS { get; set; }

        public string qBCProd { get; set; }

        public string vAliqProd { get; set; }
    }
}
