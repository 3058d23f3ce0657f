/*
 * Reads the card header buffer, keeps it in RawData, and decodes the equipment type and structure
 * version. It then maps the type to a Russian display label for the four supported card kinds. Any
 * other type makes Deserialize throw TachoCardReaderException, so callers can reject an
 * unsupported card before parsing its type-specific files.
 */
namespace TorteVo.Atlas.EF
{
	public sealed class EF_Application_Identification_Header
	{
		public EF_Application_Identification_Header()
		{
		}

		public EF_Application_Identification_Header(byte[] rawData, ASN_1_Converter converter)
		{
			this.Deserialize(rawData, converter);
		}

		[System.Xml.Serialization.XmlAttribute]
		public EquipmentType TypeOfTachographCardId { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string TypeOfTachographCard { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string CardStructureVersion { get; set; }

		[System.Xml.Serialization.XmlIgnore]
		public byte[] RawData { get; set; }

		public void Deserialize(byte[] rawData, ASN_1_Converter converter)
		{
			System.Diagnostics.Contracts.Contract.Assert(!object.ReferenceEquals(rawData, null));
			System.Diagnostics.Contracts.Contract.Assert(rawData.Length == SmartCardFiles.EF_Application_Identification_Header.Size);

			// RawData holds the caller's array itself, not a copy, and XmlIgnore keeps it out of
			// the XML output.
			this.RawData = rawData;
			this.TypeOfTachographCardId = converter.GetEquipmentType(rawData, 0);
			this.CardStructureVersion = converter.GetString(rawData, 1, 2);

			switch (this.TypeOfTachographCardId)
			{
				case EquipmentType.DriverCard:
					this.TypeOfTachographCard = "Карта водителя";
					break;

				case EquipmentType.WorkshopCard:
					this.TypeOfTachographCard = "Карта мастерской";
					break;

				case EquipmentType.ControlCard:
					this.TypeOfTachographCard = "Карта контролера";
					break;

				case EquipmentType.CompanyCard:
					this.TypeOfTachographCard = "Карта предприятия";
					break;

				default:
					// By the time this throws, RawData, the type and the version are already set
					// on this instance.
					throw new TachoCardReaderException(string.Format("Неподдерживаемый тип карты {0}.", this.TypeOfTachographCardId));
			}
		}
	}
}
