using System;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace TorteVo.Atlas.EF
{
    /// <summary>
    ///00C10000-0000FFFF
    ///The "EF Card_Download" contains an entry for: 
    ///each time data relevant to the driver are downloaded 
    ///(at each downloading destination)
    ///each time the driver card is personalized (either at first personalization 
    ///    or card replacement).
    ///Each time data of the driver concerned are downloaded "TimeReal" of this 
    ///entry must be updated
    /// </summary>
    public sealed class EF_Card_Download
    {
        /// <summary>
        /// Needed by XmlSerializer, which sets LastCardDownload itself.
        /// </summary>
        public EF_Card_Download()
        {
        }

        public EF_Card_Download(byte[] rawData, ASN_1_Converter converter)
        {
            Deserialize(rawData, converter);
        }

        [XmlAttribute]
        public DateTime LastCardDownload { get; set; }

        public void Deserialize(byte[] rawData, ASN_1_Converter converter)
        {
            // Contract.Assert is conditional on DEBUG or CONTRACTS_FULL. In other builds these
            // checks are absent and any input reaches the converter.
            Contract.Assert(!ReferenceEquals(rawData, null));
            Contract.Assert(!ReferenceEquals(converter, null));
            Contract.Assert(rawData.Length == SmartCardFiles.EF_Card_Download_Driver.Size);
            // The whole file holds a single TimeReal at offset 0.
            LastCardDownload = converter.ToTimeReal(rawData, 0);
        }
    }
}
