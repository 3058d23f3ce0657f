/*
 * Checks ASN_1_Converter on one fixed code page: TimeReal times both ways, decoding of strings,
 * and the check on the equipment-type byte.
 */
using System;
using System.Text;
using Xunit;

namespace TorteVo.Tests
{
    public class ConverterTests
    {
        private readonly ASN_1_Converter converter = new ASN_1_Converter(Encoding.GetEncoding(28595));

        [Fact]
        public void TimeRealIsBigEndianSecondsSince1970BothWays()
        {
            // Read from offset 1, so the leading 0xFF is skipped: 00 00 0E 10 is 3600 seconds, one
            // hour after the 1970 start, in UTC.
            Assert.Equal(new DateTime(1970, 1, 1, 1, 0, 0, DateTimeKind.Utc), this.converter.ToTimeReal(new byte[] { 0xFF, 0x00, 0x00, 0x0E, 0x10 }, 1));

            var time = new DateTime(2026, 1, 15, 12, 30, 5, DateTimeKind.Utc);
            // Converting a time to bytes and back gives the same value.
            Assert.Equal(time, this.converter.ToTimeReal(this.converter.FromTimeReal(time), 0));
        }

        [Fact]
        public void GetStringDecodesCyrillicTrimsAndBlanksPunctuation()
        {
            var raw = Encoding.GetEncoding(28595).GetBytes("  ИВАНОВ,ИВАН (2)-1.  ");

            // The comma and both parentheses become spaces, the outer spaces are trimmed, and the
            // hyphen and dot stay: ",ИВАН (2)" gives " ИВАН  2 ".
            Assert.Equal("ИВАНОВ ИВАН  2 -1.", this.converter.GetString(raw, 0, raw.Length));
            // A zero length, or a range running past the end of the bytes, is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => this.converter.GetString(raw, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => this.converter.GetString(raw, 1, raw.Length));
        }

        [Fact]
        public void EquipmentTypeAcceptsOnlyTheFourCardTypes()
        {
            Assert.Equal(EquipmentType.DriverCard, this.converter.GetEquipmentType(new byte[] { 1 }, 0));
            Assert.Equal(EquipmentType.CompanyCard, this.converter.GetEquipmentType(new byte[] { 4 }, 0));
            // The values 1 to 4 are the card types; 0 and 5 throw.
            Assert.Throws<TachoCardReaderException>(() => this.converter.GetEquipmentType(new byte[] { 0 }, 0));
            Assert.Throws<TachoCardReaderException>(() => this.converter.GetEquipmentType(new byte[] { 5 }, 0));
        }
    }
}
