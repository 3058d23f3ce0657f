/*
 * Wraps one WinSCard card connection opened within a shared SCardContext. Connect stores the card
 * handle and negotiated protocol, and Transmit uses both to send an APDU and wrap the reply.
 * Disconnect releases the card with the eject disposition and clears the state. Dispose calls
 * Disconnect once.
 */
namespace TorteVo.PSSC
{
	using System;

	// http://msdn.microsoft.com/en-us/library/windows/desktop/ms953432.aspx
	public class CardReader : IDisposable
	{
		private bool disposed = false;
		private readonly SCardContext sCardContext;
		private IntPtr cardPtr; // hCard
		private uint activeProtocol; // pdwActiveProtocol
		

		public SCardContext Context
		{
			get
			{
				return this.sCardContext;
			}
		}

		public bool Connected { get; set; }

		public string Name { get; private set; }

		public CardReader(SCardContext smartCardContext)
		{
			if (object.ReferenceEquals(smartCardContext, null))
				throw new ArgumentNullException("smartCardContext");

			this.sCardContext = smartCardContext;
		}

		public virtual void Connect(string readerName, SCardShareMode shareMode, SCardProtocol protocol)
		{
			// Name and Connected are set only after the connect call returns.
			this.activeProtocol = default(uint);
			WinSCardDllImport.Execute(() =>
				WinSCardDllImport.SCardConnect(
					this.sCardContext.Context, readerName, (uint)shareMode, (uint)protocol, out this.cardPtr, out this.activeProtocol));

			this.Name = readerName;
			this.Connected = true;
		}

		public bool Disconnect()
		{
			if (!this.Connected) return false;
			// Eject is passed as the disposition. The result is reported but state is cleared
			// regardless.
			var ret = (SCardReturnCodes)WinSCardDllImport.SCardDisconnect(this.cardPtr, (uint)SCardDisconnectAction.Eject);
			this.activeProtocol = 0;
			this.Connected = false;
			return ret == SCardReturnCodes.SCARD_S_SUCCESS;
		}

		// http://msdn.microsoft.com/en-us/library/windows/desktop/aa379804(v=vs.85).aspx
		public virtual ApduResponse Transmit(ApduRequest request, int recvLength)
		{
			byte[] recvBuffer = new byte[257];
			// Room for the expected data plus the two status bytes. For example, recvLength 16
			// gives 18, within the 257-byte buffer.
			int recvBufferSize = recvLength + 2;
			return this.Transmit(request, recvBuffer, recvBufferSize);
		}

		public virtual ApduResponse Transmit(ApduRequest request, byte[] recvBuffer, int recvBufferSize)
		{
			// The header carries the protocol negotiated by Connect, so this call depends on a
			// prior Connect.
			SCARD_IO_REQUEST SCARD_PCI = new SCARD_IO_REQUEST
			{
				dwProtocol = this.activeProtocol,
				cbPciLength = 8
			};
			var sendBuffer = request.ToArray();
			var sendLength = sendBuffer.Length;
			WinSCardDllImport.Execute(() =>
				WinSCardDllImport.SCardTransmit(this.cardPtr, ref SCARD_PCI,
					sendBuffer, sendLength, IntPtr.Zero, recvBuffer, ref recvBufferSize));
			// The call updates recvBufferSize to the number of bytes actually received.
			return new ApduResponse(recvBuffer, recvBufferSize);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (this.disposed) return;
			// Only explicit disposal disconnects. The disposed flag makes any repeat call return
			// at once.
			if (!disposing) return;

			this.Disconnect();
			this.disposed = true;
		}
	}
}
