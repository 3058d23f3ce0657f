/*
 * Owns one PC/SC resource manager context handle: Open establishes it, GetReaders,
 * SCardGetStatusChange and SCardCancel use it, and Dispose releases it once. The handle stays zero
 * until Open succeeds. GetReaders turns the no-readers CardReaderException raised through Execute
 * into an empty list.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Text;

namespace TorteVo.PSSC
{
	public class SCardContext : IDisposable
	{
		bool disposed;
		IntPtr contextPtr;

		public IntPtr Context { get { return this.contextPtr; } }


		public void Open(ContextScope scope)
		{
			WinSCardDllImport.Execute(() => WinSCardDllImport.SCardEstablishContext((uint)scope, IntPtr.Zero, IntPtr.Zero, out this.contextPtr));
		}


		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region IDisposable Members
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					if (this.contextPtr != IntPtr.Zero)
					{
						WinSCardDllImport.Execute(() => WinSCardDllImport.SCardReleaseContext(this.contextPtr));
					}
				}

				this.contextPtr = IntPtr.Zero;
				this.disposed = true;

			}
		}
		#endregion

		internal string[] GetReaders()
		{
			try
			{
				int pcchReaders = 0;
				// The first call passes no buffer so that pcchReaders receives the needed length,
				// and the second call fills a buffer of that size.
				WinSCardDllImport.Execute(() => WinSCardDllImport.SCardListReaders(this.contextPtr, null, null, ref pcchReaders));

				byte[] mszReaders = new byte[pcchReaders];
				WinSCardDllImport.Execute(() => WinSCardDllImport.SCardListReaders(this.contextPtr, null, mszReaders, ref pcchReaders));
				// The result is a multi-string: names are separated by \0 and end with a double
				// \0. For example, "A\0B\0\0" (length 6) becomes "A\0B" and then ["A", "B"].
				return Encoding.ASCII.GetString(mszReaders)
							.Substring(0, pcchReaders - 2)	// Два последних символа \0 \0.
							.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			}
			catch (CardReaderException e)
			{
				if (e.RetCode == SCardReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
					return new string[0];

				throw;
			}
		}


		internal bool SCardGetStatusChange(uint timeout, SCARD_READERSTATE[] readerStates)
		{
			var ret = (SCardReturnCodes)WinSCardDllImport.SCardGetStatusChange(this.contextPtr, timeout, readerStates, (uint)readerStates.Length);

			// A timeout, or a wait broken by SCardCancel, returns false; true means a reader state
			// changed.
			if (ret == SCardReturnCodes.SCARD_E_TIMEOUT)
				return false;

			if (ret == SCardReturnCodes.SCARD_E_CANCELLED)
				return false;

			Exception tmp;
			if (!WinSCardDllImport.TryToGetException(ret, out tmp))
				return true;

			throw tmp;
		}

		internal void SCardCancel()
		{
			WinSCardDllImport.Execute(() => WinSCardDllImport.SCardCancel(this.contextPtr));
		}
	}
}
