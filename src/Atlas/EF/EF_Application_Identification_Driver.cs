/*
 * Unpacks the driver-variant identification buffer into seven attribute-serialized properties.
 * Single bytes are read directly from the array, and multi-byte values go through the supplied
 * converter. Deserialize is called by the data constructor, or after the empty one used by
 * XmlSerializer, and it overwrites every property from the buffer.
 */
namespace TorteVo.Atlas.EF
{
	public sealed class EF_Application_Identification_Driver
	{
		public EF_Application_Identification_Driver()
		{
		}

		public EF_Application_Identification_Driver(byte[] rawData, ASN_1_Converter converter)
		{
			this.Deserialize(rawData, converter);
		}

		[System.Xml.Serialization.XmlAttribute]
		public byte TypeOfTachographCardId { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string CardStructureVersion { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public byte NoOfEventsPerType { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public byte NoOfFaultsPerType { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public int ActivityStructureLength { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public int NoOfCardVehicleRecords { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public byte NoOfCardPlaceRecords { get; set; }

		public void Deserialize(byte[] rawData, ASN_1_Converter converter)
		{
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(rawData, null));
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(converter, null));
			System.Diagnostics.Contracts.Contract.Assert(rawData.Length == SmartCardFiles.EF_Application_Identification_Driver.Size);

			// Layout by offset: 0 is the card type, 1-2 the version, 3 events per type, 4 faults
			// per type, 5-6 the activity structure length, 7-8 the vehicle record count and 9 the
			// place record count. The GetShort reads at 5 and 7 each cover two bytes, since the
			// next field starts two bytes later.
			this.TypeOfTachographCardId = rawData[0];
			this.CardStructureVersion = converter.GetString(rawData, 1, 2);
			this.NoOfEventsPerType = rawData[3];
			this.NoOfFaultsPerType = rawData[4];
			this.ActivityStructureLength = converter.GetShort(rawData, 5);
			this.NoOfCardVehicleRecords = converter.GetShort(rawData, 7);
			this.NoOfCardPlaceRecords = rawData[9];
		}
	}
}
