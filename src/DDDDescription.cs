using System;
using System.Xml.Serialization;

namespace TorteVo
{
    /// <summary>
    /// The .xml description saved beside each .ddd file: when and from which card it was read.
    /// </summary>
    public sealed class DDDDescription
    {
        [XmlAttribute]
        public DateTime Date { get; set; }

        [XmlAttribute]
        public string CardNumber { get; set; }

        [XmlAttribute]
        public DateTime CardExpiryDate { get; set; }

        [XmlAttribute]
        public string Holder { get; set; }

        [XmlAttribute]
        public string TypeOfTachographCard { get; set; }

        /// <summary>
        /// The number of card files read into the .ddd.
        /// </summary>
        [XmlAttribute]
        public int Files { get; set; }
    }
}
