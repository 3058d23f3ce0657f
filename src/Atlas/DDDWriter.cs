using System;
using System.IO;

namespace TorteVo.Atlas
{
    /// <summary>
    /// Writes a card download as .ddd blocks in the order given: the file id (2 bytes, high byte
    /// first), 0x00 for the file's data or 0x01 for its signature, the length (2 bytes, high byte
    /// first), then the bytes. Disposed without Complete, it deletes the unfinished file.
    /// </summary>
    internal sealed class DDDWriter : IDisposable
    {
        private readonly string fileName;
        private readonly FileStream stream;
        private bool completed;

        public DDDWriter(string fileName)
        {
            this.fileName = fileName;
            this.stream = File.Create(fileName);
        }

        public void Write(SmartCardFileInfo file, byte[] data, bool isData)
        {
            var id = (ushort)file.Id;
            var header = new byte[] { (byte)(id >> 8), (byte)id, (byte)(isData ? 0x00 : 0x01), (byte)(data.Length >> 8), (byte)data.Length };
            this.stream.Write(header, 0, header.Length);
            this.stream.Write(data, 0, data.Length);
        }

        public void Complete()
        {
            this.completed = true;
        }

        public void Dispose()
        {
            this.stream.Dispose();
            if (!this.completed)
            {
                File.Delete(this.fileName);
            }
        }
    }
}
