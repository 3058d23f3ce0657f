/*
 * Splits a driving licence buffer into three parts: an issuing authority string from bytes 0 to
 * 35, a nation code byte at 36, and a licence number string from bytes 37 to 52, which makes 53
 * bytes in all. These are public fields rather than properties, and XmlSerializer still writes
 * them as attributes.
 */
namespace TorteVo.Atlas.EF
{
	public sealed class EF_Driving_Licence_Info
	{
		public EF_Driving_Licence_Info()
		{
		}

		public EF_Driving_Licence_Info(byte[] rawData, ASN_1_Converter converter)
		{
			this.Deserialize(rawData, converter);
		}

		[System.Xml.Serialization.XmlAttribute]
		public string DrivingLicenceIssuingAuthority;

		[System.Xml.Serialization.XmlAttribute]
		public byte DrivingLicenceIssuingNation;

		[System.Xml.Serialization.XmlAttribute]
		public string DrivingLicenceNumber;

		public void Deserialize(byte[] rawData, ASN_1_Converter converter)
		{
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(rawData, null));
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(converter, null));
			System.Diagnostics.Contracts.Contract.Assert(rawData.Length == SmartCardFiles.EF_Driving_Licence_Info.Size);

			this.DrivingLicenceIssuingAuthority = converter.GetString(rawData, 0, 36);
			this.DrivingLicenceIssuingNation = rawData[36];
			this.DrivingLicenceNumber = converter.GetString(rawData, 37, 16);
		}
	}
}
