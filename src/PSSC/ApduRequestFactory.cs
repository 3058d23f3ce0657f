/*
 * Builds the card commands the reader uses: PIN verification and unblocking, file selection,
 * binary read and update, hashing and signature. Each method packs its arguments into an
 * ApduRequest whose payload begins with the length or expected-length byte, since ApduRequest adds
 * nothing of its own. Every command except PerformHash takes its class byte from DefaultCLA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Text;

namespace TorteVo.PSSC
{
    public static class ApduRequestFactory
    {
        /// <summary>
        /// Public and writable, so changing it alters the class byte of every command built here
        /// afterwards, except PerformHash.
        /// </summary>
        public static byte DefaultCLA = 0;

        public static ApduRequest Verify(string pin)
        {
            return new ApduRequest(DefaultCLA, 0x20, 0, 0, ToLc(pin, 8, byte.MaxValue));
        }

        public static ApduRequest Unblock(string pun, string pin)
        {
            Contract.Assert(pun.Length < 9);
            Contract.Assert(pin.Length < 9);

            // The payload is the length byte 16, then the 8-byte pun, then the 8-byte PIN, each
            // padded with 0xFF. For a pun of "1234", bytes 1–4 hold it and bytes 5–8 are 0xFF.
            var lc = new byte[1 + 8 + 8];
            lc[0] = 16;
            byte[] tmp = Encoding.ASCII.GetBytes(pun);
            Array.Copy(tmp, 0, lc, 1, tmp.Length);
            int i = tmp.Length + 1;
            for (; i < 9; i++)
            {
                lc[i] = byte.MaxValue;
            }
            tmp = Encoding.ASCII.GetBytes(pin);
            Array.Copy(tmp, 0, lc, 9, tmp.Length);
            i = tmp.Length + 9;
            for (; i < 17; i++)
            {
                lc[i] = byte.MaxValue;
            }
            return new ApduRequest(DefaultCLA, 0x2C, 0, 0, lc);
        }

        public static ApduRequest SelectFile(int fileId)
        {
            // The file ID is sent high byte first after the length byte 2, so 0x0520 gives the
            // payload 02 05 20. Bits above the low 16 are dropped.
            return new ApduRequest(DefaultCLA, 0xA4
                            , 0x02
                            , 0x0C
                            , new byte[]
                            {
                                0x02,
                                (byte) (fileId >> 8),
                                (byte) fileId
                            });
        }

        public static ApduRequest PerformHash()
        {
            // The class byte is fixed at 0x80 instead of DefaultCLA, and the empty payload makes
            // ToArray return just the four header bytes.
            return new ApduRequest(0x80, 0x2A, 0x90, 0x00, new byte[] { });
        }

        public static ApduRequest ComputeDigitalSignature(byte size)
        {
            return new ApduRequest(DefaultCLA, 0x2A
                            , 0x9E
                            , 0x9A
                            , new[] { size });
        }

        internal static ApduRequest UpdateBinary(int offSet, byte[] data)
        {
            var lc = new byte[data.Length + 1];
            // The length is cast to byte, so data longer than 255 bytes wraps the length while the
            // whole array is still copied.
            lc[0] = (byte)data.Length;
            Array.Copy(data, 0, lc, 1, data.Length);
            // The offset is split into P1 (high byte) and P2 (low byte), so 0x0102 gives P1 01 and
            // P2 02.
            return new ApduRequest(DefaultCLA, 0xD6, (byte)(offSet >> 8), (byte)offSet, lc);
        }

        public static ApduRequest ReadBinary(int offSet, byte size)
        {
            return new ApduRequest(DefaultCLA, 0xB0, (byte)(offSet >> 8), (byte)offSet, new[] { size });
        }

        public static byte[] ToLc(string value, int length, byte paddingByte)
        {
            byte[] asciiArray = Encoding.ASCII.GetBytes(value);
            // The first byte is the length itself. A value of "1234" with length 8 and padding
            // 0xFF gives 08 31 32 33 34 FF FF FF FF. Characters past the length are dropped, and
            // Encoding.ASCII turns non-ASCII characters into '?'.
            var result = new List<byte>(length + 1) { (byte)length };
            for (int i = 0; i < length; i++)
            {
                if (i < asciiArray.Length)
                    result.Add(asciiArray[i]);
                else
                {
                    result.Add(paddingByte);
                }
            }
            return result.ToArray();
        }
    }
}
