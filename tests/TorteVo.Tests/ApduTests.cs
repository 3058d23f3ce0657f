/*
 * Checks the exact bytes of the commands ApduRequestFactory builds, and how ApduResponse splits a
 * reply into its data and a trailing two-byte status word.
 */
using System;
using TorteVo.PSSC;
using Xunit;

namespace TorteVo.Tests
{
    public class ApduTests
    {
        [Fact]
        public void VerifyPadsThePinToEightBytes()
        {
            // The layout is class, instruction, P1, P2 and a length of 8, then the ASCII digits of
            // "1234" padded with 0xFF to eight bytes.
            Assert.Equal(
                new byte[] { 0x00, 0x20, 0x00, 0x00, 0x08, 0x31, 0x32, 0x33, 0x34, 0xFF, 0xFF, 0xFF, 0xFF },
                ApduRequestFactory.Verify("1234").ToArray());
        }

        [Fact]
        public void UnblockSendsThePukThenThePinEachPadded()
        {
            // The length is 0x10, for two 8-byte fields: "123456" plus two 0xFF bytes, then "98"
            // plus six 0xFF bytes.
            Assert.Equal(
                new byte[] { 0x00, 0x2C, 0x00, 0x00, 0x10, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0xFF, 0xFF, 0x39, 0x38, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF },
                ApduRequestFactory.Unblock("123456", "98").ToArray());
        }

        [Fact]
        public void SelectFileAndReadBinaryCarryTheFileIdAndOffsetHighByteFirst()
        {
            Assert.Equal(new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0xC2, 0x08 }, ApduRequestFactory.SelectFile((int)TachoCardFiles.EF_CA_CertificateGOST).ToArray());
            // The offset 0x017A goes into P1 and P2 as 0x01, 0x7A, and the read length 0x7E
            // follows.
            Assert.Equal(new byte[] { 0x00, 0xB0, 0x01, 0x7A, 0x7E }, ApduRequestFactory.ReadBinary(0x017A, 0x7E).ToArray());
        }

        [Fact]
        public void ResponseSplitsTheDataFromTheStatusWord()
        {
            // Only the first 4 of the 5 bytes count. The last two of those form the status 0x63C2,
            // and the two before them are the data.
            var response = new ApduResponse(new byte[] { 0xAA, 0xBB, 0x63, 0xC2, 0x00 }, 4);

            Assert.Equal(0x63C2, response.Result);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, response.Data);
            // A single byte is shorter than a status word, so the response is refused.
            Assert.Throws<InvalidOperationException>(() => new ApduResponse(new byte[] { 0x90 }, 1));
        }
    }
}
