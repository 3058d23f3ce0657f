/*
 * Exercises UnblockCardModel on a driver card inserted in "Reader 0" for every test. The Unblock
 * helper sets the PUK and both PINs, starts BeginUnblock, collects the progress messages and waits
 * for the result. The tests cover a wrong PUK, a card blocked by wrong PINs then unblocked with a
 * new PIN, PINs that differ, an unplugged reader, and closing the model during a rebuild.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorteVo.Client;
using Xunit;

namespace TorteVo.Tests
{
    [Collection("winscard")]
    public class UnblockCardTests : StubReaders
    {
        public UnblockCardTests()
        {
            this.Insert("Reader 0", "driver.card");
        }

        /// <summary>
        /// Unblocks the card as UnblockCardForm does. After a failure the model watches the readers
        /// again, until the context is released.
        /// </summary>
        private bool Unblock(string puk, string pin, List<string> messages)
        {
            var model = Watching(() => new UnblockCardModel(this.Context));
            model.Pun = puk;
            model.FirstPin = pin;
            model.SecondPin = pin;
            var completed = new TaskCompletionSource<bool>();
            // Progress texts go straight into messages; the result arrives through the
            // TaskCompletionSource and is awaited for up to 10 seconds.
            model.BeginUnblock(messages.Add, succeeded => completed.SetResult(succeeded));
            Assert.True(completed.Task.Wait(10000));
            if (completed.Task.Result)
            {
                model.Close();
            }

            return completed.Task.Result;
        }

        [Fact]
        public void AWrongPukIsRefusedWithTheTriesLeft()
        {
            var messages = new List<string>();

            Assert.False(this.Unblock("00000000", "5555", messages));

            // The last message is the refusal, with the number of tries left.
            Assert.Equal("Ошибка: Не верный PUK код. Количество оставшихся попыток: 2.", messages[messages.Count - 1]);
        }

        [Fact]
        public void ThePukUnblocksACardBlockedByWrongPinsAndSetsTheNewPin()
        {
            this.Reader.Connect("Reader 0");
            // Three wrong PINs, after which even the right PIN is refused as blocked.
            for (int i = 0; i < 3; i++)
            {
                Assert.Throws<TachoCardReaderException>(() => this.Reader.Verify("0000"));
            }

            var blocked = Assert.Throws<TachoCardReaderException>(() => this.Reader.Verify("1234"));
            Assert.Contains("заблокированы", blocked.Message);
            // The test drops its own connection before the model works on the same reader.
            this.Reader.Disconnect();

            Assert.True(this.Unblock("12345678", "5555", new List<string>()));

            this.Reader.Connect("Reader 0");
            // The new PIN now verifies without throwing.
            this.Reader.Verify("5555");
        }

        [Fact]
        public void PinsThatDifferAreNotSent()
        {
            var model = Watching(() => new UnblockCardModel(this.Context));
            model.Pun = "12345678";
            model.FirstPin = "1111";
            model.SecondPin = "2222";

            // Differing PINs set the status and keep the unblock disabled before anything is sent.
            Assert.Equal("Введенные PIN коды не совпадают.", model.Status);
            Assert.False(model.ReadyToUnblock);
            model.Close();
        }

        [Fact]
        public void AnUnpluggedReaderStaysListedAsUnavailable()
        {
            var model = Watching(() => new UnblockCardModel(this.Context));

            Directory.Delete(Path.Combine(this.Folder, "Reader 0"), true);

            Assert.True(SpinWait.SpinUntil(() => model.Status == "Устройство чтения не доступно.", 10000));
            // After the unplug, the reader stays listed and selected, but PUK entry is off.
            Assert.Equal(new[] { "Reader 0" }, model.Readers);
            Assert.Equal(0, model.SelectedReaderIndex);
            Assert.False(model.ReadyToGetPun);
            model.Close();
        }

        [Fact]
        public void ClosingWhileTheReaderListIsRebuiltEndsTheWatching()
        {
            var model = Watching(() => new UnblockCardModel(this.Context));

            Assert.True(this.ClosesDuringARebuild(handler => model.Changed += handler, model.Close));
        }
    }
}
