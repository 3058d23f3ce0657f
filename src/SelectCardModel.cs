namespace TorteVo
{
	using System;
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Threading.Tasks;
	using TorteVo.PSSC;

	/// <summary>
	/// Tracks PC/SC readers for the selection UI. Two background tasks watch card state per reader
	/// and readers being attached or removed; lockObject serialises their updates with
	/// verification.
	/// </summary>
	internal class SelectCardModel
	{
		private readonly object lockObject = new object();
		private readonly SCardContext context;
		private readonly TachoCardReader reader;

		private ReaderList readers;
		private Reader selectedReader = Reader.NotSelectedReader;
		private SCARD_READERSTATE[] readerStates;

		private bool runReaderStatusesWatching;
		private bool runReaderAppearanceWatching;

		private Task readerAppearanceWatchTask;
		private Task readerStatusesWatchTask;

		private string status;
		private string pin;

		public SelectCardModel(TachoCardReader reader)
		{
			Contract.Assert(!object.ReferenceEquals(reader, null));

			this.reader = reader;
			this.context = this.reader.Context;

			// Each state starts with current state 0 so the zero-timeout call below fills in the
			// real event state of every reader.
			this.readerStates = this.context
				.GetReaders()
				.Select(r => new SCARD_READERSTATE { m_szReader = r, m_dwCurrentState = 0 })
				.ToArray();

			// Timeout 0 returns at once; it only fills m_dwEventState, which ReaderList reads to
			// set CardPresent.
			this.context.SCardGetStatusChange(0, this.readerStates);

			this.readers = new ReaderList(this.readerStates);

			this.PickUpSelectedReader();
			this.StartReadersWatching();
		}

		public event Action Changed;

		/// <summary>
		/// The handler is copied to a local first so a subscriber leaving between the null check
		/// and the call cannot cause a null call.
		/// </summary>
		protected virtual void OnChanged()
		{
			var chandled = this.Changed;
			if (object.ReferenceEquals(chandled, null))
			{
				return;
			}

			chandled();
		}

		public string Status
		{
			get
			{
				// Reader.NotSelectedReader has Index -1, so this branch covers no reader chosen
				// and an out-of-range index.
				if (this.selectedReader.Index == Reader.NotSelectedReader.Index)
				{
					return "Устройство чтения не выбрано.";
				}
				else if (this.selectedReader.Removed)
				{
					return "Устройство чтения не доступно.";
				}
				else if (!this.selectedReader.CardPresent)
				{
					return "Карта не найдена.";
				}
				else
				{
					// An empty status (set whenever Pin is assigned) is returned as is; only null
					// gives the PIN prompt.
					return this.status ?? "Введите PIN код";
				}
			}
		}

		public string[] Readers
		{
			get
			{
				return this.readers.Select(r => r.Name).ToArray();
			}
		}

		public int SelectedReaderIndex
		{
			get
			{
				return this.selectedReader.Index;
			}

			set
			{
				var items = this.readers;
				int currentIndex = this.selectedReader.Index;
				// Any index outside 0..Count-1, including -1, clears the selection rather than
				// throwing.
				if ((items.Count <= value) || (0 > value))
				{
					this.selectedReader = Reader.NotSelectedReader;
				}
				else
				{
					this.selectedReader = items[value];
				}

				// The PIN is cleared only when the selection really changes, so reselecting the
				// same reader keeps it.
				if (currentIndex != selectedReader.Index)
				{
					this.Pin = string.Empty;
				}
			}
		}

		public bool ReadyToGetPin
		{
			get
			{
				return this.selectedReader.CardPresent;
			}
		}

		public bool ReadyToVerify
		{
			get
			{
				return this.ReadyToGetPin && !String.IsNullOrWhiteSpace(this.Pin);
			}
		}

		public string Pin
		{
			get
			{
				return this.pin;
			}

			set
			{
				this.pin = value;
				// Any PIN change drops the previous verification message from Status.
				this.status = string.Empty;
			}
		}

		public void BeginVerify(Action<string> progressChanged, Action<bool> progressCompleted)
		{
			// Watching is stopped first so SCardGetStatusChange calls and list rebuilds do not run
			// while the card is in use; it is restarted only on failure.
			this.StopReadersWatching();
			Task.Factory
				.StartNew(() => this.DoVerify(progressChanged, progressCompleted))
				.ContinueWith(ExceptionHandling.Handler);
		}

		private void DoVerify(Action<string> progressChanged, Action<bool> progressCompleted)
		{
			lock (this.lockObject)
			{
				try
				{
					progressChanged("Соединение с картой ...");
					this.reader.Connect(this.selectedReader.Name);
					progressChanged("Проверка PIN кода ...");
					this.reader.Verify(this.Pin);
					// The PIN is not kept once it has been sent to the card, whether verification
					// succeeds or fails.
					this.Pin = string.Empty;
					this.status = "Проверка завершена ...";
					this.OnChanged();
					progressCompleted(true);
				}
				catch (CardReaderException ex)
				{
					// Disconnect on failure; success leaves the connection open.
					this.reader.Disconnect();
					ExceptionHandling.Log(ex);
					this.Pin = string.Empty;
					this.status = string.Format("Ошибка: {0}", ex.Message);
					this.OnChanged();
					progressCompleted(false);
					this.StartReadersWatching();
				}
			}
		}

		private void StartReadersWatching()
		{
			this.runReaderStatusesWatching = true;
			this.runReaderAppearanceWatching = true;
			this.readerStatusesWatchTask = Task
				.Factory.StartNew(this.ReaderStatusesWatch)
				.ContinueWith(ExceptionHandling.Handler);
			this.readerAppearanceWatchTask = Task
				.Factory.StartNew(this.ReaderAppearanceWatch)
				.ContinueWith(ExceptionHandling.Handler);
		}

		private void StopReadersWatching()
		{
			// The appearance watcher goes first: a list rebuild restarts the status watcher only
			// while its flag is set, and has replaced readerStatusesWatchTask once it ends.
			this.runReaderAppearanceWatching = false;
			this.runReaderStatusesWatching = false;
			// SCardCancel makes the blocking SCardGetStatusChange calls return false so the loops
			// can see the cleared flags; the flags must be cleared before it.
			this.context.SCardCancel();
			this.readerAppearanceWatchTask.Wait();
			this.readerStatusesWatchTask.Wait();
		}

		/// <summary>
		/// Пытается подобрать подходящее устройство.
		/// Выбор ридера осуществляется следующим образом:
		/// 	* Если ридер с именем текущего есть в списке - выбирается он.
		/// 	* Иначе выбирается первый доступный ридер, в котором есть карта.
		/// 	* Иначе выбор не осуществляется - нет ридера для выбора
		/// </summary>
		private void PickUpSelectedReader()
		{
			// Matching is by name, not index, because indexes shift when the list is rebuilt.
			var selectedReader =
				this.readers.FirstOrDefault(r => r.Name == this.selectedReader.Name);
			if (selectedReader == null)
			{
				selectedReader = this.readers
					.FirstOrDefault(r => !r.Removed && r.CardPresent) ?? Reader.NotSelectedReader;
			}

			this.selectedReader = selectedReader;
		}

		private void ReaderStatusesWatch()
		{
			// With no readers, a status-change call has nothing to wait on, so the loop is not
			// started.
			if (readerStates.Length == 0)
			{
				runReaderStatusesWatching = false;
			}
			else
			{
				while (runReaderStatusesWatching)
				{
					for (int i = 0; i < readerStates.Length; i++)
					{
						// Current state is set to the last event state so the next call blocks
						// until something differs from it.
						readerStates[i].m_dwCurrentState = readerStates[i].m_dwEventState;
					}

					try
					{
						// uint.MaxValue is an infinite timeout; false means the wait was
						// cancelled.
						if (!context.SCardGetStatusChange(uint.MaxValue, readerStates))
						{
							continue; // Вызывается SCardCancel
						}

						if (!runReaderStatusesWatching)
						{
							return;
						}

						lock (this.lockObject)
						{
							// The flag is checked again under the lock because the appearance
							// watcher may clear it after the check above.
							if (!runReaderStatusesWatching) return;

							this.readers.UpdateReaders(readerStates);

							this.PickUpSelectedReader();
						}

						this.OnChanged();
					}
					catch (CardReaderException ex)
					{
						ExceptionHandling.Log(ex);
						this.runReaderStatusesWatching = false;
						this.OnChanged();
						return;
					}
				}
			}
		}

		/// <summary>
		/// Ожидает событий обновления списка устройств.
		/// В случае появления/исчезновения ридера перезагружает его.
		/// </summary>
		private void ReaderAppearanceWatch()
		{
			// This special reader name asks PC/SC to report readers being added or removed.
			var notifyStates = new[] 
			{ 
				new SCARD_READERSTATE
				{ 
					m_szReader = @"\\?PnP?\Notification",
					m_dwEventState = 0
				}
			};

			while (this.runReaderAppearanceWatching)
			{
				try
				{
					// 1) Ожидание в блокирующем режиме.
					//
					// nNotifyStates.m_dwCurrentState содержит количество ридеров в системе.
					// См. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379803(v=vs.85).aspx:
					var oldReaders = this.readers;

					// The high 16 bits of current state hold the known reader count; the call
					// returns when the count differs. For 2 readers this is 2 << 16 = 131072.
					notifyStates[0].m_dwCurrentState = (uint)this.readerStates.Length << 16;
					if (!this.context.SCardGetStatusChange(uint.MaxValue, notifyStates))
					{
						continue; // Вызывается SCardCancel
					}

					if (!this.runReaderAppearanceWatching)
					{
						return;
					}

					// 2) Остановка ожидания изменений состояний ридеров.
					this.runReaderStatusesWatching = false;
					this.context.SCardCancel();
					// This wait runs before lockObject is taken: the status loop may be waiting
					// for the lock to finish its last round.
					this.readerStatusesWatchTask.Wait();

					lock (this.lockObject)
					{
						if (!this.runReaderAppearanceWatching)
						{
							return;
						}

						// 3-a) Перезагрузка состояний ридеров.
						//      Повторный вызов с таймаутом 0 возвращает актуальную информацию.
						this.readerStates = this.context
							.GetReaders()
							.Select(r => new SCARD_READERSTATE { m_szReader = r, m_dwCurrentState = 0 })
							.ToArray();
						this.context.SCardGetStatusChange(0, this.readerStates);

						// 3-b) Перезагрузка списка устройств. Востановление данных о старых считывателях.
						var newReaderList = new ReaderList(this.readerStates);
						// Readers that have disappeared are kept by name, marked removed and
						// indexed by their new place, so they can still be shown and selected; a
						// new reader with the same name replaces the old entry.
						oldReaders.Where(or => !newReaderList.Any(r => or.Name == r.Name)).ToList().ForEach(newReaderList.AddRemoved);
						this.readers = newReaderList;
						this.PickUpSelectedReader();

						this.OnChanged();

						// Restarted only while this watcher runs, so a Close or Stop during the
						// rebuild is not undone.
						this.runReaderStatusesWatching = this.runReaderAppearanceWatching;
						// This task has no exception continuation, unlike the one started in
						// StartReadersWatching.
						this.readerStatusesWatchTask = Task.Factory.StartNew(this.ReaderStatusesWatch);
					}
					// итерационно переходим к п.1
				}
				catch (CardReaderException ex)
				{
					ExceptionHandling.Log(ex);
					this.runReaderAppearanceWatching = false;
					this.OnChanged();
					return;
				}
			} // while
		} // ReaderAppearanceWatch()

		internal void Close()
		{
			this.StopReadersWatching();
		}

		private class Reader
		{
			/// <summary>
			/// Index -1 and removed: true make every status and readiness check treat it as
			/// "nothing selected".
			/// </summary>
			public static readonly Reader NotSelectedReader = new Reader(-1,
				 "Не выбран", removed: true, cardPresent: false, canReadCard: false);

			public Reader(int index, string name, bool removed = false, bool cardPresent = false, bool canReadCard = false)
			{
				this.Index = index;
				this.Name = name;
				this.Removed = removed;
				this.CardPresent = cardPresent;
			}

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
				{
					this.AddByState(readerStates[i]);
				}
			}

			public void AddRemoved(Reader reader)
			{
				// The index is set to the list position so it stays equal to the position used by
				// SelectedReaderIndex.
				reader.Index = this.Count;
				reader.Removed = true;
				reader.CardPresent = false;
				this.Add(reader);
			}

			public void AddByState(SCARD_READERSTATE readerState)
			{
				var reader = new Reader(this.Count, readerState.m_szReader);
				this.Add(reader);
				this.UpdateReader(reader, readerState);
			}

			internal void UpdateReaders(SCARD_READERSTATE[] readerStates)
			{
				for (int i = 0; i < readerStates.Length; i++)
				{
					var readerState = readerStates[i];
					var readerStateInfo = this.FirstOrDefault(r => r.Name == readerState.m_szReader);

					if (object.ReferenceEquals(readerStateInfo, null))
					{
						// States and list are built from the same GetReaders call, so a missing
						// name means they are out of step.
						throw new NotSupportedException();
					}
					else
					{
						this.UpdateReader(readerStateInfo, readerState);
					}
				}
			}

			private void UpdateReader(Reader readerStateInfo, SCARD_READERSTATE readerState)
			{
				var ev = (SCARD_CARD_STATE)readerState.m_dwEventState;
				// Only the PRESENT bit is read; Removed is never updated from the state.
				readerStateInfo.CardPresent = (ev & SCARD_CARD_STATE.PRESENT) == SCARD_CARD_STATE.PRESENT;
			}
		}
	}
}
