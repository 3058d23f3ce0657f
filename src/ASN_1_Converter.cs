/*
 * Decodes and encodes the primitive fields of card files: four-byte integers and second-counted
 * timestamps, two-byte shorts, a one-byte equipment type limited to the EquipmentType range, and
 * fixed-width text. Each reader checks the buffer and the start offset before it touches any byte,
 * so every field read is bounds-checked on its own. Timestamps pass through GetInteger, and
 * FromInteger writes the same byte order back, so a value written by FromTimeReal reads back
 * unchanged on the same host. The text encoding is fixed at construction and only GetString uses
 * it.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TorteVo
{
    public class ASN_1_Converter
    {
        /// <summary>
        /// TimeReal values count whole seconds from this UTC zero point, so a stored 86400 reads as
        /// one day after it.
        /// </summary>
        public static readonly DateTime TimeRealOffSet = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Encoding encoding;

        public ASN_1_Converter(Encoding encoding)
        {
            this.encoding = encoding;
        }

        /// <summary>
        /// A stored value with its top bit set comes back negative from GetInteger and gives a
        /// moment before the offset.
        /// </summary>
        public DateTime ToTimeReal(byte[] rawData, int startIndex)
        {
            return TimeRealOffSet + TimeSpan.FromSeconds(GetInteger(rawData, startIndex));
        }

        public int GetInteger(byte[] rawData, int startIndex)
        {
            if (ReferenceEquals(rawData, null)) throw new ArgumentNullException("rawData");
            if (startIndex < 0 || rawData.Length < startIndex + 4) throw new ArgumentOutOfRangeException("startIndex");
            // On a little-endian host the first byte is the most significant, so bytes 00 00 01 2C
            // give 300. Shifting the first byte into bit 24 can set the sign bit, so 80 00 00 00
            // gives int.MinValue.
            return BitConverter.IsLittleEndian
                ? rawData[startIndex] << 24 | rawData[startIndex + 1] << 16 | rawData[startIndex + 2] << 8 |
                  rawData[startIndex + 3]
                : rawData[startIndex + 3] << 24 | rawData[startIndex + 2] << 16 | rawData[startIndex + 1] << 8 |
                  rawData[startIndex];
        }

        internal byte[] FromTimeReal(DateTime dateTime)
        {
            // Convert.ToInt32 rounds fractional seconds to the nearest whole number and throws
            // OverflowException for moments beyond the int range of seconds. DateTime subtraction
            // ignores Kind, so a local time is counted as if it were UTC.
            return FromInteger(Convert.ToInt32((dateTime - TimeRealOffSet).TotalSeconds));
        }

        private byte[] FromInteger(int intValue)
        {
            // Byte order mirrors GetInteger branch for branch, so 300 becomes 00 00 01 2C on a
            // little-endian host and reads back as 300.
            return BitConverter.IsLittleEndian
                ? new[]
                {
                    (byte) (intValue >> 24),
                    (byte) (intValue >> 16),
                    (byte) (intValue >> 8),
                    (byte) intValue
                }
                : new[]
                {
                    (byte) intValue,
                    (byte) (intValue >> 8),
                    (byte) (intValue >> 16),
                    (byte) (intValue >> 24)
                };
        }

        public short GetShort(byte[] rawData, int startIndex)
        {
            if (ReferenceEquals(rawData, null)) throw new ArgumentNullException("rawData");
            if (startIndex < 0 || rawData.Length < startIndex + 2) throw new ArgumentOutOfRangeException("startIndex");
            // The first byte is the most significant on a little-endian host, so 01 02 gives 258
            // and FF FF gives -1 after the cast to short.
            return (short)(BitConverter.IsLittleEndian
                ? rawData[startIndex] << 8 | rawData[startIndex + 1]
                : rawData[startIndex + 1] << 8 | rawData[startIndex]);
        }

        public EquipmentType GetEquipmentType(byte[] rawData, int startIndex)
        {
            if (ReferenceEquals(rawData, null)) throw new ArgumentNullException("rawData");
            if (startIndex < 0 || rawData.Length <= startIndex) throw new ArgumentOutOfRangeException("startIndex");
            var result = (EquipmentType)rawData[startIndex];
            // The check relies on DriverCard being the lowest member and CompanyCard the highest,
            // so a byte of 0, or of 5 and above, throws with a message that names the value and
            // the allowed range.
            if (result > EquipmentType.CompanyCard || result < EquipmentType.DriverCard)
                throw new TachoCardReaderException(string.Format("Ошибка конвертирования типа оборудования {0}. Ожидаются значения от {1} до {2}.",
                    result, EquipmentType.DriverCard, EquipmentType.CompanyCard));
            return result;
        }

        public string GetString(byte[] rawData, int startIndex, int count)
        {
            if (ReferenceEquals(rawData, null)) throw new ArgumentNullException("rawData");
            if (startIndex < 0 || count <= 0 || rawData.Length < startIndex + count)
                throw new ArgumentOutOfRangeException("startIndex&&count");
            // Trim runs before the replacement, so a character replaced at either end still leaves
            // a space there. Every character that is not a word character, dot, at sign or hyphen
            // becomes one space, so "AB,C" comes out as "AB C".
            return Regex.Replace(encoding.GetString(rawData, startIndex, count).Trim(),
                "[^\\w\\.@-]", " ",
                RegexOptions.Compiled);
        }
    }
}
