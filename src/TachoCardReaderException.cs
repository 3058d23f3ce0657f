/*
 * Card-reader exception that can carry the related APDU response. The message-only constructor
 * sets the response to null.
 */
using TorteVo.PSSC;

namespace TorteVo
{
    public class TachoCardReaderException : CardReaderException
    {
        public TachoCardReaderException(string message) : this(message, null)
        {
        }

        public TachoCardReaderException(string message, ApduResponse response) : base(message)
        {
            this.ApduResponse = response;
        }

        public ApduResponse ApduResponse { get; set; }
    }
}
