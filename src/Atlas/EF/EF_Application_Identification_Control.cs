/*
 * Turns a raw buffer of the asserted fixed size into three attribute-serialized properties, using
 * the same layout as the company variant. Byte 0 is the card type, bytes 1 and 2 go through
 * converter.GetString as the structure version, and converter.GetShort at offset 3 gives the
 * record count. Construct it empty for XmlSerializer, or pass bytes to decode them immediately.
 */
namespace TorteVo.Atlas.EF
{
	public sealed class EF_Application_Identification_Control
	{
		public EF_Application_Identification_Control()
		{
		}

		public EF_Application_Identification_Control(byte[] rawData, ASN_1_Converter converter)
		{
			this.Deserialize(rawData, converter);
		}

		[System.Xml.Serialization.XmlAttribute]
		public byte TypeOfTachographCardId { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string CardStructureVersion { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public int NoOfControlActivityRecords { get; set; }

		public void Deserialize(byte[] rawData, ASN_1_Converter converter)
		{
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(rawData, null));
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(converter, null));
			System.Diagnostics.Contracts.Contract.Assert(rawData.Length == SmartCardFiles.EF_Application_Identification_Control.Size);

			this.TypeOfTachographCardId = rawData[0];
			this.CardStructureVersion = converter.GetString(rawData, 1, 2);
			this.NoOfControlActivityRecords = converter.GetShort(rawData, 3);
		}
	}
}
