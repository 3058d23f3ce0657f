/*
 * Splits a raw APDU response buffer into its trailing two-byte status word and the data bytes
 * before it.
 */
using System;

namespace TorteVo.PSSC
{
    public class ApduResponse
    {
        #region  Members
        private int m_result;
        private byte[] m_data;
        #endregion

        #region Constructors
        public ApduResponse(byte[] recvBuffer, int recvBufferSize)
        {
            if (2 > recvBufferSize)
                throw new InvalidOperationException();

            // Only the first recvBufferSize bytes count; for example, bytes 01 02 90 00 with size
            // 4 give Result 0x9000 and Data {01, 02}.
            Result = recvBuffer[recvBufferSize - 1] | recvBuffer[recvBufferSize - 2] << 8;
            Data = new byte[recvBufferSize - 2];
            Array.Copy(recvBuffer, 0, Data, 0, recvBufferSize - 2);
        }

        #endregion

        #region Properties

        public int Result
        {
            get { return m_result; }
            private set { m_result = value; }
        }

        public byte[] Data
        {
            get { return m_data; }
            private set { m_data = value; }
        }
        #endregion
    }
}
