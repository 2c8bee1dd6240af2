/*
 * Models the cancellation document for XmlSerializer, reusing the sale's ide, emit, dest, total
 * and infAdic types. Id, chCanc and versao are written as attributes of the root element.
 */
using System.Xml.Serialization;

namespace SATLib
{
    public class infCFeCanc
    {
        /// <summary>
        /// Creating all five nested objects means each one is written as an element, even when it
        /// is empty.
        /// </summary>
        public infCFeCanc()
        {
            ide = new ide();
            emit = new emit();
            dest = new dest();
            total = new total();
            infAdic = new infAdic();
        }

        [XmlAttribute] public string Id { get; set; }

        [XmlAttribute] public string chCanc { get; set; }

        [XmlAttribute] public string versao { get; set; }

        public ide ide { get; set; }

        public emit emit { get; set; }

        public dest dest { get; set; }

        public total total { get; set; }

        public infAdic infAdic { get; set; }

        public string dEmi { get; set; }

        public string hEmi { get; set; }
    }
}
