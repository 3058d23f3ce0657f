/*
 * Declares the enums and structures of the PC/SC smart card API in managed form. Scopes and
 * disconnect actions count from 0 and share modes from 1. Protocols and card states are bit flags,
 * so T0T1 equals T0 | T1 and states such as PRESENT | INUSE can be combined. The structs list
 * their fields in the native structures' order.
 */
using System;
using System.Runtime.InteropServices;

namespace TorteVo.PSSC
{
    public enum ContextScope
    {
        User,
        Terminal,
        System,
    }
    internal enum SCardDisconnectAction
    {
        Leave,
        Reset,
        Unpower,
        Eject
    }
    public enum SCardShareMode
    {
        Exclusive = 1,
        Shared,
        Direct
    }

    public enum SCardProtocol
    {
        T0 = 0x01,
        T1 = 0x02,
        T0T1 = 0x03,
    }

    public enum SCARD_CARD_STATE : int
    {
        UNAWARE = 0x00,
        IGNORE = 0x01,
        CHANGED = 0x02,
        UNKNOWN = 0x04,
        UNAVAILABLE = 0x08,
        EMPTY = 0x10,
        PRESENT = 0x20,
        ATRMATCH = 0x40,
        EXCLUSIVE = 0x80,
        INUSE = 0x100,
        MUTE = 0x200,
        UNPOWERED = 0x400
    }

    /// <summary>
    /// Zero means success, and the listed failures are the API's 0x8010xxxx codes.
    /// </summary>
    public enum SCardReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0x00000000,

        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
        SCARD_E_CANCELLED = 0x80100002,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_UNKNOWN_CARD = 0x8010000D,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_INVALID_VALUE = 0x80100011,
        SCARD_E_UNKNOWN_READER = 0x80100009,

    }

    public struct SCARD_IO_REQUEST
    {
        public uint dwProtocol;
        public uint cbPciLength;
    }

    public struct SCARD_READERSTATE
    {
        public string m_szReader;
        public IntPtr m_pvUserData;
        public uint m_dwCurrentState;
        public uint m_dwEventState;
        public uint m_cbAtr;

        /// <summary>
        /// Fixed at 36 bytes held inline, of which m_cbAtr gives how many hold the ATR.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] m_rgbAtr;
    }
}
