/*
 * Turns the raw bytes of a card's identification file into plain objects, with one reader class
 * per card type and data classes whose scalar fields are marked to serialize as XML attributes.
 * All readers share the same first 65 bytes: the issuing member state byte, a 16-byte card number,
 * a 36-byte authority name and three four-byte timestamps at 53, 57 and 61. What follows depends
 * on the card type, and each reader asserts the buffer length against the matching SmartCardFiles
 * entry. All decoding goes through the ASN_1_Converter passed in, so text fields follow its
 * encoding and character filtering.
 */
using System;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace TorteVo.Atlas.EF
{
    /// <summary>
    /// After the common header come the surname at 65–100, the first names at 101–136, the birth
    /// date at 137–140 and a two-byte language at 141–142, which ends exactly at the 143-byte size.
    /// </summary>
    public sealed class EF_Identification_Driver
    {
        public CardIdentification CardIdentification;
        public DriverCardHolderIdentification DriverCardHolderIdentification;

        /// <summary>
        /// Creates the nested objects that Deserialize writes into. The data constructor chains
        /// here because these fields have no initializers.
        /// </summary>
        public EF_Identification_Driver()
        {
            CardIdentification = new CardIdentification();
            DriverCardHolderIdentification = new DriverCardHolderIdentification();
        }

        public EF_Identification_Driver(byte[] rawData, ASN_1_Converter converter) : this()
        {
            Deserialize(rawData, converter);
        }

        /// <summary>
        /// Overwrites fields of the existing nested objects rather than replacing them, so a second
        /// call reuses the same instances. Besides the asserts, every converter call checks its own
        /// range, so a short buffer fails at the first field that runs past the end.
        /// </summary>
        public void Deserialize(byte[] rawData, ASN_1_Converter converter)
        {
            Contract.Assert(!ReferenceEquals(rawData, null));
            Contract.Assert(!ReferenceEquals(converter, null));
            Contract.Assert(rawData.Length == SmartCardFiles.EF_Identification_Driver.Size);

            // Kept as the raw byte, with no lookup or range check.
            CardIdentification.CardIssuingMemberState = rawData[0];
            CardIdentification.CardNumber = converter.GetString(rawData, 1, 16);
            CardIdentification.CardIssuingAuthorityName = converter.GetString(rawData, 17, 36);

            // Each timestamp takes four bytes, which is why these offsets step by four.
            CardIdentification.CardIssueDate = converter.ToTimeReal(rawData, 53);
            CardIdentification.CardValidityBegin = converter.ToTimeReal(rawData, 57);
            CardIdentification.CardExpiryDate = converter.ToTimeReal(rawData, 61);

            DriverCardHolderIdentification.CardHolderName.HolderSurname = converter.GetString(rawData, 65, 36);
            DriverCardHolderIdentification.CardHolderName.HolderFirstNames = converter.GetString(rawData, 101, 36);

            DriverCardHolderIdentification.CardHolderBirthDate = converter.ToTimeReal(rawData, 137);
            DriverCardHolderIdentification.CardHolderPreferredLanguage = converter.GetString(rawData, 141, 2);
        }
    }

    /// <summary>
    /// Shares the driver file's header, then holds the workshop name and address at 65 and 101, the
    /// surname and first names at 137 and 173, and the language at 209–210, filling 211 bytes.
    /// </summary>
    public sealed class EF_Identification_Workshop
    {
        public CardIdentification CardIdentification = new CardIdentification();

        public WorkshopCardHolderIdentification WorkshopCardHolderIdentification = new WorkshopCardHolderIdentification();

        public EF_Identification_Workshop()
        {
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, because the field initializers already
        /// create the nested objects before Deserialize runs.
        /// </summary>
        public EF_Identification_Workshop(byte[] rawData, ASN_1_Converter converter)
        {
            Deserialize(rawData, converter);
        }

        public void Deserialize(byte[] rawData, ASN_1_Converter converter)
        {
            Contract.Assert(!ReferenceEquals(rawData, null));
            Contract.Assert(!ReferenceEquals(converter, null));
            Contract.Assert(rawData.Length == SmartCardFiles.EF_Identification_Workshop.Size);

            CardIdentification.CardIssuingMemberState = rawData[0];
            CardIdentification.CardNumber = converter.GetString(rawData, 1, 16);
            CardIdentification.CardIssuingAuthorityName = converter.GetString(rawData, 17, 36);

            CardIdentification.CardIssueDate = converter.ToTimeReal(rawData, 53);
            CardIdentification.CardValidityBegin = converter.ToTimeReal(rawData, 57);
            CardIdentification.CardExpiryDate = converter.ToTimeReal(rawData, 61);

            WorkshopCardHolderIdentification.WorkshopName = converter.GetString(rawData, 65, 36);
            WorkshopCardHolderIdentification.WorkshopAddress = converter.GetString(rawData, 101, 36);

            WorkshopCardHolderIdentification.CardHolderName.HolderSurname = converter.GetString(rawData, 137, 36);
            WorkshopCardHolderIdentification.CardHolderName.HolderFirstNames = converter.GetString(rawData, 173, 36);

            WorkshopCardHolderIdentification.CardHolderPreferredLanguage = converter.GetString(rawData, 209, 2);
        }
    }

    /// <summary>
    /// Same byte layout as the workshop file, with the control body name and address in place of
    /// the workshop name and address. Both are 211 bytes.
    /// </summary>
    public sealed class EF_Identification_Control
    {
        public CardIdentification CardIdentification = new CardIdentification();

        public ControlCardHolderIdentification ControlCardHolderIdentification = new ControlCardHolderIdentification();

        public EF_Identification_Control()
        {
        }

        public EF_Identification_Control(byte[] rawData, ASN_1_Converter converter)
        {
            Deserialize(rawData, converter);
        }

        public void Deserialize(byte[] rawData, ASN_1_Converter converter)
        {
            Contract.Assert(!ReferenceEquals(rawData, null));
            Contract.Assert(!ReferenceEquals(converter, null));
            Contract.Assert(rawData.Length == SmartCardFiles.EF_Identification_Control.Size);

            CardIdentification.CardIssuingMemberState = rawData[0];
            CardIdentification.CardNumber = converter.GetString(rawData, 1, 16);
            CardIdentification.CardIssuingAuthorityName = converter.GetString(rawData, 17, 36);

            CardIdentification.CardIssueDate = converter.ToTimeReal(rawData, 53);
            CardIdentification.CardValidityBegin = converter.ToTimeReal(rawData, 57);
            CardIdentification.CardExpiryDate = converter.ToTimeReal(rawData, 61);

            ControlCardHolderIdentification.controlBodyName = converter.GetString(rawData, 65, 36);
            ControlCardHolderIdentification.controlBodyAddress = converter.GetString(rawData, 101, 36);

            ControlCardHolderIdentification.CardHolderName.HolderSurname = converter.GetString(rawData, 137, 36);
            ControlCardHolderIdentification.CardHolderName.HolderFirstNames = converter.GetString(rawData, 173, 36);

            ControlCardHolderIdentification.CardHolderPreferredLanguage = converter.GetString(rawData, 209, 2);
        }
    }

    /// <summary>
    /// Has no holder name: the company name and address at 65 and 101 are followed directly by the
    /// language at 137–138, giving 139 bytes.
    /// </summary>
    public sealed class EF_Identification_Company
    {
        public CardIdentification CardIdentification = new CardIdentification();

        public CompanyCardHolderIdentification CompanyCardHolderIdentification = new CompanyCardHolderIdentification();

        public EF_Identification_Company()
        {
        }

        public EF_Identification_Company(byte[] rawData, ASN_1_Converter converter)
        {
            Deserialize(rawData, converter);
        }

        public void Deserialize(byte[] rawData, ASN_1_Converter converter)
        {
            Contract.Assert(!ReferenceEquals(rawData, null));
            Contract.Assert(!ReferenceEquals(converter, null));
            Contract.Assert(rawData.Length == SmartCardFiles.EF_Identification_Company.Size);

            CardIdentification.CardIssuingMemberState = rawData[0];
            CardIdentification.CardNumber = converter.GetString(rawData, 1, 16);
            CardIdentification.CardIssuingAuthorityName = converter.GetString(rawData, 17, 36);

            CardIdentification.CardIssueDate = converter.ToTimeReal(rawData, 53);
            CardIdentification.CardValidityBegin = converter.ToTimeReal(rawData, 57);
            CardIdentification.CardExpiryDate = converter.ToTimeReal(rawData, 61);

            CompanyCardHolderIdentification.CompanyName = converter.GetString(rawData, 65, 36);
            CompanyCardHolderIdentification.CompanyAddress = converter.GetString(rawData, 101, 36);

            CompanyCardHolderIdentification.CardHolderPreferredLanguage = converter.GetString(rawData, 137, 2);
        }
    }

    /// <summary>
    /// Common to all four card types. The DateTime fields come from ToTimeReal, so their Kind is
    /// Utc.
    /// </summary>
    public sealed class CardIdentification
    {
        [XmlAttribute]
        public byte CardIssuingMemberState;

        [XmlAttribute]
        public string CardNumber;

        [XmlAttribute]
        public string CardIssuingAuthorityName;

        [XmlAttribute]
        public DateTime CardIssueDate;

        [XmlAttribute]
        public DateTime CardValidityBegin;

        [XmlAttribute]
        public DateTime CardExpiryDate;
    }

    /// <summary>
    /// The only holder type here that carries a birth date.
    /// </summary>
    public sealed class DriverCardHolderIdentification
    {
        [XmlAttribute]
        public DateTime CardHolderBirthDate;

        [XmlAttribute]
        public string CardHolderPreferredLanguage;

        /// <summary>
        /// Has no XmlAttribute, so XmlSerializer writes it as a child element that holds the two
        /// name attributes.
        /// </summary>
        public CardHolderName CardHolderName = new CardHolderName();
    }

    /// <summary>
    /// The only holder type without a CardHolderName.
    /// </summary>
    public sealed class CompanyCardHolderIdentification
    {
        [XmlAttribute]
        public string CompanyName;

        [XmlAttribute]
        public string CompanyAddress;

        [XmlAttribute]
        public string CardHolderPreferredLanguage;
    }

    public sealed class ControlCardHolderIdentification
    {
        [XmlAttribute]
        public string controlBodyName;

        [XmlAttribute]
        public string controlBodyAddress;

        [XmlAttribute]
        public string CardHolderPreferredLanguage;

        public CardHolderName CardHolderName = new CardHolderName();
    }

    public sealed class WorkshopCardHolderIdentification
    {
        [XmlAttribute]
        public string WorkshopName;

        [XmlAttribute]
        public string WorkshopAddress;

        [XmlAttribute]
        public string CardHolderPreferredLanguage;

        public CardHolderName CardHolderName = new CardHolderName();
    }

    /// <summary>
    /// Shared by the driver, workshop and control holders, and not sealed, unlike the other data
    /// classes.
    /// </summary>
    public class CardHolderName
    {
        [XmlAttribute]
        public string HolderSurname;

        [XmlAttribute]
        public string HolderFirstNames;
    }
}
