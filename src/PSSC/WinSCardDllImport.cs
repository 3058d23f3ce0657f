using System;
using System.Runtime.InteropServices;

namespace TorteVo.PSSC
{
    /// <summary>
    /// The PC/SC calls of winscard.dll, with DWORDs as uint and handles as IntPtr. Execute and
    /// TryToGetException turn a failed result into a CardReaderException.
    /// </summary>
    internal static class WinSCardDllImport
    {
        [DllImport("winscard.dll")]
        internal static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        internal static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        internal static extern uint SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref int pcchReaders);

        /// <summary>
        /// The states go both ways: the call writes each m_dwEventState back into the array.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        internal static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll")]
        internal static extern uint SCardCancel(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        internal static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        internal static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll")]
        internal static extern uint SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        internal static void Execute(Func<uint> call)
        {
            Exception exception;
            if (TryToGetException((SCardReturnCodes)call(), out exception))
            {
                throw exception;
            }
        }

        /// <summary>
        /// False for SCARD_S_SUCCESS; any other code gives a CardReaderException carrying it.
        /// </summary>
        internal static bool TryToGetException(SCardReturnCodes retCode, out Exception exception)
        {
            if (retCode == SCardReturnCodes.SCARD_S_SUCCESS)
            {
                exception = null;
                return false;
            }

            var name = Enum.IsDefined(typeof(SCardReturnCodes), retCode) ? retCode.ToString() : "неизвестная ошибка";
            exception = new CardReaderException(String.Format("Ошибка устройства чтения карт: {0} (0x{1:X8}).", name, (uint)retCode), retCode);
            return true;
        }
    }
}
