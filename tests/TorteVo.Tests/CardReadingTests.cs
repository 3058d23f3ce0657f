/*
 * Runs the card-reading flow against simulated readers, whose folders the StubReaders helpers fill
 * with card files. Each test inserts a card, verifies a PIN and reads through those helpers. It
 * then checks the .ddd block sequence, the XML description, or the status and messages returned.
 * The tests cover wrong PINs, a missing reader or card, an unplugged reader, and a cancelled or
 * failed read that must leave DataDir empty. The "winscard" collection keeps these tests from
 * running in parallel with the other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TorteVo.Tests
{
    [Collection("winscard")]
    public class CardReadingTests : StubReaders
    {
        /// <summary>
        /// The .ddd's blocks in order: each file id, with * where its signature block follows it.
        /// </summary>
        private static string Blocks(string dddFile)
        {
            // Each block is a two-byte file id (high byte first), a kind byte, and a two-byte
            // length (high byte first), followed by that many bytes of data.
            var bytes = File.ReadAllBytes(dddFile);
            var blocks = new List<string>();
            // Steps over the 5-byte header plus the data; for example, a length of 00 40 moves i
            // on by 69.
            for (int i = 0; i < bytes.Length; i += 5 + (bytes[i + 3] << 8 | bytes[i + 4]))
            {
                var id = (bytes[i] << 8 | bytes[i + 1]).ToString("X4");
                // Kind 0 starts a data block; any other kind is taken as that block's signature.
                if (bytes[i + 2] == 0)
                {
                    blocks.Add(id);
                    continue;
                }

                // A signature must follow a data block with the same id and be exactly 64 bytes;
                // it marks that id with "*".
                Assert.Equal(blocks.Last(), id);
                Assert.Equal(64, bytes[i + 3] << 8 | bytes[i + 4]);
                blocks[blocks.Count - 1] += "*";
            }

            return string.Join(" ", blocks);
        }

        /// <summary>
        /// Each row gives the card file, its PIN, the expected card type, card number, start of the
        /// holder's name, file count, and block sequence.
        /// </summary>
        [Theory]
        [InlineData("driver.card", "1234", "Карта водителя", "RUD0000000123400", "ИВАНОВ ИВАН ИВАНОВИЧ [", 18,
            "0002 0005 0501* C200* C201* C208* 0520* 050E* 0521* 0502* 0503* 0504* 0505* 0506* 0507* 0508* 0522*")]
        [InlineData("workshop.card", "2345", "Карта мастерской", "RUM0000000567800", "ПЕТРОВ ПЁТР", 23,
            "0002 0005 0501* C200* C201* C203* C204* C205* C206* C207* C208* 0520* 0509* 050A* 0502* 0503* 0504* 0505* 0506* 0507* 0508* 0522*")]
        [InlineData("control.card", "3456", "Карта контролера", "RUC0000000901200", "СИДОРОВ СИДОР", 10,
            "0002 0005 0501* C200* C201* C208* 0520* 050C* C206*")]
        [InlineData("company.card", "4567", "Карта предприятия", "RUE0000000345600", "ООО Автоперевозки", 10,
            "0002 0005 0501* C200* C201* C208* 0520* 050D* C206*")]
        public void ReadsEachCardTypeIntoADddWithItsDescription(string card, string pin, string type, string number, string holder, int files, string blocks)
        {
            this.Insert("Reader 0", card);
            string status;
            Assert.True(this.Verify(pin, out status));
            bool succeeded;
            string[] messages;

            // The callback is given the model during the read; this test needs nothing from it.
            var model = this.Read(m => { }, out succeeded, out messages);

            Assert.True(succeeded);
            Assert.Equal(blocks, Blocks(model.DDDFileName));
            var description = DDDDescSerializer.Deserialize(Path.ChangeExtension(model.DDDFileName, "xml"));
            Assert.Equal(type, description.TypeOfTachographCard);
            Assert.Equal(number, description.CardNumber);
            // Only the start of the holder text is checked.
            Assert.StartsWith(holder, description.Holder);
            Assert.Equal(files, description.Files);
            Assert.Equal(new DateTime(2029, 2, 28), description.CardExpiryDate.ToUniversalTime());
            if (type == "Карта водителя")
            {
                // The driver card's last download is now this one.
                this.Reader.SelectTachographApp();
                var download = this.Reader.ReadFile(SmartCardFiles.EF_Card_Download_Driver);
                var lastDownload = new ASN_1_Converter(Encoding.ASCII).ToTimeReal(download, 0);
                // The download time on the card counts whole seconds, so one second either way is
                // allowed.
                Assert.InRange((lastDownload - description.Date).TotalSeconds, -1, 1);
            }
        }

        [Fact]
        public void AWrongPinIsRefusedWithTheTriesLeft()
        {
            this.Insert("Reader 0", "driver.card");
            string status;

            Assert.False(this.Verify("0000", out status));

            Assert.Equal("Ошибка: Не верный PIN код. Количество оставшихся попыток: 2.", status);
        }

        [Fact]
        public void TellsAMissingReaderFromAMissingCard()
        {
            // With no reader folders at all, the list is empty and the status asks for a reader.
            var model = Watching(() => new SelectCardModel(this.Reader));
            Assert.Empty(model.Readers);
            Assert.Equal("Устройство чтения не выбрано.", model.Status);
            model.Close();

            // An empty reader folder is a reader with no card in it.
            Directory.CreateDirectory(Path.Combine(this.Folder, "Reader 0"));
            model = Watching(() => new SelectCardModel(this.Reader));
            model.SelectedReaderIndex = 0;
            Assert.Equal("Карта не найдена.", model.Status);
            Assert.False(model.ReadyToGetPin);
            model.Close();
        }

        [Fact]
        public void AnUnpluggedReaderStaysListedAsUnavailable()
        {
            this.Insert("A", "driver.card");
            this.Insert("B", "company.card");
            var model = Watching(() => new SelectCardModel(this.Reader));

            // Deleting its folder unplugs reader A.
            Directory.Delete(Path.Combine(this.Folder, "A"), true);

            // The model watches the readers on, until the context is released.
            Assert.True(SpinWait.SpinUntil(() => model.Readers.SequenceEqual(new[] { "B", "A" }), 10000));
            model.SelectedReaderIndex = 1;
            Assert.Equal(1, model.SelectedReaderIndex);
            Assert.Equal("Устройство чтения не доступно.", model.Status);
            Assert.False(model.ReadyToGetPin);
        }

        [Fact]
        public void ClosingWhileTheReaderListIsRebuiltEndsTheWatching()
        {
            this.Insert("Reader 0", "driver.card");
            var model = Watching(() => new SelectCardModel(this.Reader));

            // The helper gets a way to subscribe to Changed and the action that closes the model.
            Assert.True(this.ClosesDuringARebuild(handler => model.Changed += handler, model.Close));
        }

        [Fact]
        public void ACancelledReadLeavesNoFiles()
        {
            this.Insert("Reader 0", "driver.card");
            string status;
            Assert.True(this.Verify("1234", out status));
            var cancelled = false;
            bool succeeded;
            string[] messages;

            this.Read(
                model =>
                {
                    // Only the first callback starts the cancellation; later calls just sleep.
                    if (!cancelled)
                    {
                        cancelled = true;
                        // From a thread outside the pool, as the form's Cancel button does it.
                        new Thread(model.BeginCancelRead).Start();
                    }

                    // The read sees the cancellation between files; each file gives the pool
                    // time to run it.
                    Thread.Sleep(1000);
                },
                out succeeded,
                out messages);

            Assert.False(succeeded);
            // A cancelled read reports exactly one message.
            Assert.Equal(new[] { "Чтение карты отменено." }, messages);
            Assert.Empty(Directory.GetFiles(this.DataDir));
        }

        [Fact]
        public void ACardErrorEndsTheReadAsAFailureAndLeavesNoFiles()
        {
            // Reading this card fails on file 050D; the message checked below names
            // EF_Company_Activity_Data.
            this.Insert("Reader 0", "company.card", "050D");
            string status;
            Assert.True(this.Verify("4567", out status));
            bool succeeded;
            string[] messages;

            this.Read(m => { }, out succeeded, out messages);

            Assert.False(succeeded);
            Assert.Contains("EF_Company_Activity_Data не найден", messages[0]);
            // The card error comes first and the cancel notice second, and the partly read data is
            // not left behind.
            Assert.Equal("Чтение карты отменено.", messages[1]);
            Assert.Empty(Directory.GetFiles(this.DataDir));
        }
    }
}
