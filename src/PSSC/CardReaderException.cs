/*
 * Exception for smart-card failures that can carry the WinSCard return code. The message-only
 * constructor leaves RetCode at its default.
 */
using System;

namespace TorteVo.PSSC
{
    public class CardReaderException : Exception
    {
        public CardReaderException(string message) : base(message, null)
        {
        }

        public CardReaderException(string message, SCardReturnCodes retCode) : base(message)
        {
            this.RetCode = retCode;
        }

        public SCardReturnCodes RetCode { get; set; }
    }
}
