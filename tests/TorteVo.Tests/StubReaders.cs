using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorteVo.Client;
using TorteVo.PSSC;
using Xunit;

namespace TorteVo.Tests
{
    /// <summary>
    /// Tests that set WINSCARD_STUB_READERS run one at a time.
    /// </summary>
    [CollectionDefinition("winscard", DisableParallelization = true)]
    public class WinSCardCollection
    {
    }

    /// <summary>
    /// A readers folder of the card-reader stand-in (stubs/winscard), and a PC/SC context with a
    /// TachoCardReader on it, as MainForm opens them.
    /// </summary>
    public abstract class StubReaders : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly SCardContext Context = new SCardContext();
        protected readonly TachoCardReader Reader;

        /// <summary>
        /// The models' reader watchers hold pool threads while they wait; enough threads keep the
        /// other tasks from queueing behind them.
        /// </summary>
        static StubReaders()
        {
            ThreadPool.SetMinThreads(32, 32);
        }

        protected StubReaders()
        {
            Directory.CreateDirectory(this.Folder);
            Directory.CreateDirectory(this.DataDir);
            Environment.SetEnvironmentVariable("WINSCARD_STUB_READERS", this.Folder);
            this.Context.Open(ContextScope.User);
            this.Reader = new TachoCardReader(this.Context);
        }

        public void Dispose()
        {
            this.Reader.Dispose();
            this.Context.Dispose();
            Directory.Delete(this.Folder, true);
            Directory.Delete(this.DataDir, true);
        }

        /// <summary>
        /// Plugs in the reader and inserts a card from stubs/cards, less the lines that start with
        /// any of the given prefixes.
        /// </summary>
        protected void Insert(string reader, string card, params string[] withoutLines)
        {
            Directory.CreateDirectory(Path.Combine(this.Folder, reader));
            var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cards", card));
            File.WriteAllLines(Path.Combine(this.Folder, reader, "card"), Array.FindAll(lines, l => !Array.Exists(withoutLines, l.StartsWith)));
        }

        /// <summary>
        /// Builds a model as its form does, on a thread outside the pool, and gives the reader
        /// watchers it starts time to wait for changes: SCardCancel wakes only calls that wait.
        /// </summary>
        protected static T Watching<T>(Func<T> create)
        {
            var model = default(T);
            var thread = new Thread(() => model = create());
            thread.Start();
            thread.Join();
            Thread.Sleep(200);
            return model;
        }

        /// <summary>
        /// Plugs in another reader and closes the model from another thread while its appearance
        /// watcher rebuilds the reader list, held there by the Changed handler. True when Close
        /// returns.
        /// </summary>
        protected bool ClosesDuringARebuild(Action<Action> subscribeToChanged, Action close)
        {
            var rebuilding = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            subscribeToChanged(() => { rebuilding.Set(); release.Wait(); });
            Directory.CreateDirectory(Path.Combine(this.Folder, "Reader 1"));
            Assert.True(rebuilding.Wait(10000));
            var closing = new Thread(() => close());
            closing.Start();
            // Close has cleared the flags and waits for the appearance watcher.
            Thread.Sleep(200);
            release.Set();
            return closing.Join(5000);
        }

        /// <summary>
        /// Verifies the PIN on the card that SelectCardModel picks, as SelectCardForm does. After a
        /// failure the model watches the readers again, until the context is released.
        /// </summary>
        protected bool Verify(string pin, out string status)
        {
            var model = Watching(() => new SelectCardModel(this.Reader));
            model.Pin = pin;
            var completed = new TaskCompletionSource<bool>();
            model.BeginVerify(message => { }, succeeded => completed.SetResult(succeeded));
            Assert.True(completed.Task.Wait(10000));
            status = model.Status;
            if (completed.Task.Result)
            {
                model.Close();
            }

            return completed.Task.Result;
        }

        /// <summary>
        /// Reads the verified card into DataDir, as DriverCardReaderForm does.
        /// </summary>
        private protected CardReaderModel Read(Action<CardReaderModel> fileRead, out bool succeeded, out string[] messages)
        {
            var model = new CardReaderModel(this.Reader, this.DataDir, new ASN_1_Converter(Encoding.GetEncoding(28595)));
            var completed = new TaskCompletionSource<string[]>();
            var result = false;
            model.BeginWrite(message => fileRead(model), (ok, lines) => { result = ok; completed.SetResult(lines); });
            Assert.True(completed.Task.Wait(30000));
            // The read has ended, its files closed, once WriteCompleted is set.
            Assert.True(SpinWait.SpinUntil(() => model.WriteCompleted, 10000));
            succeeded = result;
            messages = completed.Task.Result;
            return model;
        }
    }
}
