/*
 * Checks the DDDWriter block format: each block is written with its file id, kind byte and
 * big-endian length. A writer disposed without Complete leaves no file.
 */
using System.IO;
using System.Linq;
using TorteVo.Atlas;
using Xunit;

namespace TorteVo.Tests
{
    public class DDDWriterTests
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ddd");

        [Fact]
        public void WritesEachBlockWithItsFileIdKindAndLength()
        {
            using (var writer = new DDDWriter(this.path))
            {
                writer.Write(SmartCardFiles.EF_Identification_Driver, new byte[] { 1, 2, 3 }, true);
                writer.Write(SmartCardFiles.EF_Identification_Driver, Enumerable.Repeat((byte)9, 300).ToArray(), false);
                writer.Complete();
            }

            var bytes = File.ReadAllBytes(this.path);
            File.Delete(this.path);

            // The data block is 05 20, kind 0, length 3. The signature block (false) is kind 1
            // with length 01 2C, which is 300.
            Assert.Equal(new byte[] { 0x05, 0x20, 0x00, 0x00, 0x03, 1, 2, 3, 0x05, 0x20, 0x01, 0x01, 0x2C }, bytes.Take(13));
            Assert.Equal(13 + 300, bytes.Length);
            Assert.All(bytes.Skip(13), b => Assert.Equal(9, b));
        }

        [Fact]
        public void LeavesNoFileWhenNotCompleted()
        {
            using (var writer = new DDDWriter(this.path))
            {
                writer.Write(SmartCardFiles.EF_ICC, new byte[25], true);
            }

            // Disposing without calling Complete removes what was written.
            Assert.False(File.Exists(this.path));
        }
    }
}
