/*
 * Decodes the workshop-variant identification buffer into eight attribute-serialized properties.
 * The layout matches the driver variant for bytes 0 to 9 and adds one more count at byte 10.
 * Single bytes are copied straight from the array, while the version string and the two two-byte
 * counts come from the converter. Use the data constructor to decode at once, or use the empty one
 * for XmlSerializer and then call Deserialize.
 */
namespace TorteVo.Atlas.EF
{
	public sealed class EF_Application_Identification_Workshop
	{
		public EF_Application_Identification_Workshop()
		{
		}

		public EF_Application_Identification_Workshop(byte[] rawData, ASN_1_Converter converter)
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

		[System.Xml.Serialization.XmlAttribute]
		public byte NoOfCalibrationRecords { get; set; }

		public void Deserialize(byte[] rawData, ASN_1_Converter converter)
		{
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(rawData, null));
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(converter, null));
			System.Diagnostics.Contracts.Contract.Assert(rawData.Length == SmartCardFiles.EF_Application_Identification_Workshop.Size);

			this.TypeOfTachographCardId = rawData[0];
			this.CardStructureVersion = converter.GetString(rawData, 1, 2);
			this.NoOfEventsPerType = rawData[3];
			this.NoOfFaultsPerType = rawData[4];
			this.ActivityStructureLength = converter.GetShort(rawData, 5);
			this.NoOfCardVehicleRecords = converter.GetShort(rawData, 7);
			this.NoOfCardPlaceRecords = rawData[9];
			// Byte 10 is the last offset read, so the buffer must hold at least 11 bytes for this
			// index to be valid.
			this.NoOfCalibrationRecords = rawData[10];
		}
	}
}
