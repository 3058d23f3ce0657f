/*
 * Tests how MainFormModel lists the .ddd downloads in a fresh temporary folder, each with an
 * optional .xml description. The list is ordered by description date, newest first, with
 * undescribed files last. The tests also cover keeping or resetting the selection, a locked
 * read-only description, and a broken description that is logged while its download is still
 * listed. ReadFiles starts the asynchronous read and waits for Changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorteVo.Tests
{
    public class MainFormModelTests : IDisposable
    {
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public MainFormModelTests()
        {
            Directory.CreateDirectory(this.dataDir);
        }

        public void Dispose()
        {
            // Clears the event log variable set by one test, so it does not carry over to the
            // others.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            Directory.Delete(this.dataDir, true);
        }

        private string AddDownload(string name, DateTime? date)
        {
            var path = Path.Combine(this.dataDir, name + ".ddd");
            File.WriteAllBytes(path, new byte[] { 0 });
            // Only a download given a date gets a description file beside it.
            if (date.HasValue)
            {
                DDDDescSerializer.Serialize(new DDDDescription { Date = date.Value, CardNumber = name }, Path.ChangeExtension(path, "xml"));
            }

            return path;
        }

        private MainFormModel ReadFiles(string selectedFile)
        {
            // SelectedFile is set before the read, so the read can look for it in the new list.
            var model = new MainFormModel(this.dataDir) { SelectedFile = selectedFile };
            var changed = new ManualResetEventSlim();
            // Changed marks the end of the background read; the test waits up to 10 seconds for
            // it.
            model.Changed += changed.Set;
            model.BeginReadFiles();
            Assert.True(changed.Wait(10000));
            return model;
        }

        [Fact]
        public void ListsDownloadsNewestDescriptionFirstAndSelectsTheFirst()
        {
            this.AddDownload("old", new DateTime(2024, 1, 1));
            this.AddDownload("bare", null);
            var newest = this.AddDownload("new", new DateTime(2025, 6, 1));

            var model = this.ReadFiles(null);

            // The download without a description sorts after both dated ones.
            Assert.Equal(new[] { "new", "old", "bare" }, model.Files.Select(f => Path.GetFileNameWithoutExtension(f.FileName)));
            Assert.Equal("old", model.Files[1].Description.CardNumber);
            Assert.Null(model.Files[2].Description);
            Assert.Equal(0, model.SelectedIndex);
            Assert.Equal(newest, model.SelectedFile);
        }

        [Fact]
        public void KeepsTheSelectedFileOrFallsBackToTheFirst()
        {
            var newest = this.AddDownload("new", new DateTime(2025, 6, 1));
            var old = this.AddDownload("old", new DateTime(2024, 1, 1));

            Assert.Equal(1, this.ReadFiles(old).SelectedIndex);

            // A selected file that no longer exists falls back to the first entry.
            var model = this.ReadFiles(Path.Combine(this.dataDir, "gone.ddd"));
            Assert.Equal(0, model.SelectedIndex);
            Assert.Equal(newest, model.SelectedFile);

            Directory.Delete(this.dataDir, true);
            Directory.CreateDirectory(this.dataDir);
            model = this.ReadFiles(old);
            // With no files at all, the index is -1.
            Assert.Equal(-1, model.SelectedIndex);
            Assert.Empty(model.Files);
        }

        [Fact]
        public void ReadsADescriptionThatIsReadOnlyAndOpenElsewhere()
        {
            var path = Path.ChangeExtension(this.AddDownload("kept", new DateTime(2025, 6, 1)), "xml");
            File.SetAttributes(path, FileAttributes.ReadOnly);

            // The description is held open for reading while the model reads it.
            using (File.OpenRead(path))
            {
                Assert.Equal("kept", Assert.Single(this.ReadFiles(null).Files).Description.CardNumber);
            }
        }

        [Fact]
        public void ListsADownloadWhoseDescriptionIsBrokenAndLogsTheError()
        {
            var path = this.AddDownload("broken", null);
            File.WriteAllText(Path.ChangeExtension(path, "xml"), "<DDDDescription Date=\"not a date\" />");
            // Mono's own Event Log keeps its entries as files in this folder.
            var eventLog = Path.Combine(this.dataDir, "eventlog");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);

            var file = Assert.Single(this.ReadFiles(null).Files);

            Assert.Equal(path, file.FileName);
            Assert.Null(file.Description);
            // Some log file written under that folder must contain the bad date text.
            Assert.Contains(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories), log => File.ReadAllText(log).Contains("not a date"));
        }
    }
}
