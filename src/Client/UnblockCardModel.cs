/*
 * Tracks the smart-card readers and whether each holds a card, keeps the PUK and new PIN being
 * entered, and runs the card unblock on a background task. The constructor snapshots reader
 * states, builds the reader list, picks a reader and starts two watchers. One watcher waits for
 * status changes on known readers. The other waits for readers being added or removed; it then
 * stops the first, rebuilds the states and list under lockObject, and starts the first again.
 * Changed is raised from these watcher threads after each update. BeginUnblock stops and awaits
 * both watchers before it touches the card.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorteVo.PSSC;

namespace TorteVo.Client
{
	internal class UnblockCardModel
	{
		/// <summary>
		/// Shared by both watchers and the unblock; SCardCancel on it wakes the status waits
		/// blocked on this context.
		/// </summary>
		private readonly SCardContext context;
		/// <summary>
		/// Guards the list rebuild, the reader updates and the selection against each other and
		/// against the unblock, which holds it for the whole card session.
		/// </summary>
		private readonly Object lockObject = new Object();

		private ReaderList readers;
		private Reader selectedReader = Reader.NotSelectedReader;

		private bool runReaderStatusesWatching;
		private bool runReaderAppearanceWatching;

		private Task readerAppearanceWatchTask;
		private Task readerStatusesWatchTask;

		/// <summary>
		/// One entry per reported reader; the watcher feeds each entry's m_dwEventState back as its
		/// current state before every wait.
		/// </summary>
		private SCARD_READERSTATE[] readerStates;

		public event Action Changed;

		protected virtual void OnChanged()
		{
			// The delegate is copied first, so a handler removed by another thread between the
			// check and the call cannot lead to a null call.
			var h = Changed;
			if (ReferenceEquals(h, null))
				return;

			h();
		}

		public UnblockCardModel(SCardContext context)
		{
			Contract.Assert(false == ReferenceEquals(context, null));
			this.context = context;

			// A zero current state with a zero timeout makes the call return at once, with each
			// reader's present state in m_dwEventState for ReaderList to read.
			readerStates = context.GetReaders().Select(r => new SCARD_READERSTATE { m_szReader = r, m_dwCurrentState = 0 }).ToArray();
			context.SCardGetStatusChange(0, readerStates);
			readers = new ReaderList(readerStates);

			PickUpSelectedReader();
			StartReadersWatching();
		}

		public string Status
		{
			// Checks run in this order and the first failing one wins, so a PIN mismatch is
			// reported before a missing PUK; an empty string means nothing is missing.
			get
			{
				if (selectedReader.Index == Reader.NotSelectedReader.Index)
					return "Устройство чтения не выбрано.";

				if (selectedReader.Removed)
					return "Устройство чтения не доступно.";

				if (!selectedReader.CardPresent)
					return "Карта не найдена.";

				if (FirstPin != SecondPin)
					return "Введенные PIN коды не совпадают.";

				if (String.IsNullOrEmpty(Pun))
					return "Введите PUK код";

				return string.Empty;
			}
		}

		public string[] Readers
		{
			get
			{
				return readers.Select(r => r.Name).ToArray();
			}
		}

		public int SelectedReaderIndex
		{
			get
			{
				return selectedReader.Index;
			}

			set
			{
				// Copied locally so that a list swap by the appearance watcher cannot mix two
				// lists between the range check and the indexing.
				var readersTemp = readers;
				var oldReaderIndex = selectedReader.Index;
				// An out-of-range value, e.g. -1 or 3 with three readers, selects the placeholder
				// with index -1.
				if (readersTemp.Count <= value || 0 > value)
					selectedReader = Reader.NotSelectedReader;
				else
					selectedReader = readersTemp[value];

				// Entries are cleared only when the index really changes, so they never carry over
				// to a different reader.
				if (oldReaderIndex != selectedReader.Index)
				{
					Pun = string.Empty;
					FirstPin = string.Empty;
					SecondPin = string.Empty;
				}
			}
		}

		public bool ReadyToGetPun
		{
			get
			{
				return selectedReader.CardPresent;
			}
		}

		public bool ReadyToGetPin
		{
			get
			{
				return !String.IsNullOrEmpty(Pun);
			}
		}

		public bool ReadyToUnblock
		{
			get
			{
				// E.g. with a PUK entered and both PINs "1234" this is true; a blank first PIN or
				// "1234" against "1243" gives false.
				return ReadyToGetPin
					&& !String.IsNullOrWhiteSpace(FirstPin)
					&& (FirstPin == SecondPin);
			}
		}

		public string Pun { get; set; }

		public string FirstPin { get; set; }

		public string SecondPin { get; set; }

		public void BeginUnblock(Action<string> progressChanged, Action<Boolean> progressCompleted)
		{
			// Watching must stop first so that no status wait is running on the shared context
			// during the card session.
			StopReadersWatching();
			Task.Factory.StartNew(() => DoUnblock(progressChanged, progressCompleted)).ContinueWith(ExceptionHandling.Handler);
		}

		private void DoUnblock(Action<string> progressChanged, Action<Boolean> progressCompleted)
		{
			lock (lockObject)
			{
				using (var reader = new TachoCardReader(context))
				{
					try
					{
						progressChanged("Соединение с картой ...");
						reader.Connect(selectedReader.Name);

						progressChanged("Разблокировка карты ...");
						reader.Unblock(Pun, FirstPin);

						progressChanged("Разблокировка завершена ...");
						progressCompleted(true);
					}
					catch (CardReaderException e)
					{
						reader.Disconnect();
						ExceptionHandling.Log(e);

						progressChanged(String.Format("Ошибка: {0}", e.Message));
						progressCompleted(false);

						StartReadersWatching();
					}
				}
			}
		}

		#region Watch

		private void StartReadersWatching()
		{
			runReaderStatusesWatching = true;
			runReaderAppearanceWatching = true;

			// The stored tasks are the continuations, so a Wait on them also waits for the
			// exception handler to finish.
			readerStatusesWatchTask = Task.Factory.StartNew(() => ReaderStatusesWatch()).ContinueWith(ExceptionHandling.Handler);
			readerAppearanceWatchTask = Task.Factory.StartNew(() => ReaderAppearanceWatch()).ContinueWith(ExceptionHandling.Handler);
		}

		private void StopReadersWatching()
		{
			// The appearance watcher goes first: a list rebuild restarts the status watcher only
			// while its flag is set, and has replaced readerStatusesWatchTask once it ends.
			runReaderAppearanceWatching = false;
			runReaderStatusesWatching = false;

			// Wakes the infinite waits so that each watcher rechecks its cleared flag and returns.
			context.SCardCancel();

			readerAppearanceWatchTask.Wait();
			readerStatusesWatchTask.Wait();
		}

		/// <summary>
		/// Matches by name because a rebuild creates new Reader objects with new indexes. If the
		/// name is gone, it falls back to the first reader that is present and holds a card, and
		/// otherwise to the placeholder.
		/// </summary>
		private void PickUpSelectedReader()
		{
			var selectedReader = readers.FirstOrDefault(
				r => r.Name == this.selectedReader.Name
			);

			if (selectedReader == null)
			{
				selectedReader = readers.FirstOrDefault(r =>
					!r.Removed &&
					r.CardPresent
				) ?? Reader.NotSelectedReader;
			}

			this.selectedReader = selectedReader;
		}

		private void ReaderStatusesWatch()
		{
			// With no readers there is nothing to wait on; a later rebuild starts a new status
			// watcher over the new array.
			if (0 == readerStates.Length)
				runReaderStatusesWatching = false;

			while (runReaderStatusesWatching)
			{
				// Feeding the last seen state back as current makes the infinite wait return only
				// when some reader's state differs from it.
				for (int i = 0; i < readerStates.Length; i++)
					readerStates[i].m_dwCurrentState = readerStates[i].m_dwEventState;

				try
				{
					if (!context.SCardGetStatusChange(unchecked((uint)Timeout.Infinite), readerStates))
						continue;

					// Stop and rebuild clear the flag and cancel the wait, so a wake caused by
					// cancellation returns without updating.
					if (!runReaderStatusesWatching)
						return;

					lock (lockObject)
					{
						if (!runReaderStatusesWatching)
							return;

						readers.UpdateReaders(readerStates);
						PickUpSelectedReader();
					}

					OnChanged();
				}
				catch (CardReaderException e)
				{
					ExceptionHandling.Log(e);
					runReaderStatusesWatching = false;
					OnChanged();
					return;
				}
			}
		}

		private void ReaderAppearanceWatch()
		{
			// This special reader name makes the wait report readers being added or removed
			// instead of card changes.
			var p = new[]
			{
				new SCARD_READERSTATE { m_szReader = @"\\?PnP?\Notification", m_dwEventState = 0 }
			};

			while (runReaderAppearanceWatching)
			{
				try
				{
					// Taken before the wait, so readers that vanish during it can still be carried
					// into the new list.
					ReaderList initialReaderList = readers;

					// The known reader count goes in the high 16 bits, e.g. 2 readers give
					// 0x20000; the wait returns once the count differs.
					p[0].m_dwCurrentState = (uint)(readerStates.Length << 16);

					if (!context.SCardGetStatusChange(unchecked((uint)Timeout.Infinite), p))
					{
						continue;
					}

					if (!runReaderAppearanceWatching)
						return;

					// The status watcher uses readerStates, which is replaced below, so it is
					// stopped and awaited before the array is rebuilt, and before the lock, which
					// its last round may be waiting for.
					runReaderStatusesWatching = false;

					context.SCardCancel();

					readerStatusesWatchTask.Wait();

					lock (lockObject)
					{
						if (!runReaderAppearanceWatching)
							return;

						readerStates = context.GetReaders().Select(r => new SCARD_READERSTATE { m_szReader = r, m_dwCurrentState = 0 }).ToArray();
						context.SCardGetStatusChange(0, readerStates);

						var newReaderList = new ReaderList(readerStates);
						// Readers that were known before but are no longer reported stay in the
						// list after the current ones, marked removed, so the selection by name can
						// still find them.
						initialReaderList.Where(or => !newReaderList.Any(r => (or.Name == r.Name))).ToList().ForEach(newReaderList.AddRemoved);
						readers = newReaderList;

						PickUpSelectedReader();
						OnChanged();

						// Restarted only while this watcher runs, so a Close or Stop during the
						// rebuild is not undone.
						runReaderStatusesWatching = runReaderAppearanceWatching;
						readerStatusesWatchTask = Task.Factory.StartNew(() => ReaderStatusesWatch());
					}
				}
				catch (CardReaderException e)
				{
					ExceptionHandling.Log(e);
					runReaderAppearanceWatching = false;
					OnChanged();
					return;
				}
			}
		}

		#endregion

		internal void Close()
		{
			StopReadersWatching();
		}

		private class Reader
		{
			/// <summary>
			/// Only index, name, removed and card presence are stored; a new reader's card flag is
			/// then set from its state by UpdateReader.
			/// </summary>
			public Reader(int index, string name, bool removed = false, bool cardPresent = false, bool canReadCard = false)
			{
				Index = index;
				Name = name;
				Removed = removed;
				CardPresent = cardPresent;
			}

			public static readonly Reader NotSelectedReader = new Reader(-1, "Не выбран", true, false, false);

			public int Index { get; set; }

			public string Name { get; set; }

			public bool Removed { get; set; }

			public bool CardPresent { get; set; }
		}

		private class ReaderList : System.Collections.Generic.List<Reader>
		{
			public ReaderList(SCARD_READERSTATE[] readerStates)
			{
				for (int i = 0; i < readerStates.Length; i++)
					AddByState(readerStates[i]);
			}

			public void AddRemoved(Reader reader)
			{
				// Appended entries are numbered after the current ones; e.g. with two current
				// readers, the first removed reader gets index 2.
				reader.Index = Count;
				reader.Removed = true;
				reader.CardPresent = false;
				Add(reader);
			}

			public void AddByState(SCARD_READERSTATE readerState)
			{
				var reader = new Reader(Count, readerState.m_szReader);
				Add(reader);
				UpdateReader(reader, readerState);
			}

			internal void UpdateReaders(SCARD_READERSTATE[] readerStates)
			{
				// A reader name that is not in the list throws NotSupportedException; the states
				// come from the same array the list was built from.
				for (int i = 0; i < readerStates.Length; i++)
				{
					var r = this.FirstOrDefault(r1 => r1.Name == readerStates[i].m_szReader);
					if (ReferenceEquals(r, null))
						throw new NotSupportedException();

					UpdateReader(r, readerStates[i]);
				}
			}

			private void UpdateReader(Reader readerStateInfo, SCARD_READERSTATE readerState)
			{
				// Only card presence is refreshed from the state flags; Removed keeps whatever
				// value it was given when the entry was added.
				var cardState = (SCARD_CARD_STATE)readerState.m_dwEventState;
				readerStateInfo.CardPresent = ((cardState & SCARD_CARD_STATE.PRESENT) == SCARD_CARD_STATE.PRESENT);
			}
		}
	}
}
