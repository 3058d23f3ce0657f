/*
 * Keeps the list of .ddd files in a data directory and tracks which one is selected.
 * BeginReadFiles scans the directory on a background task and attaches a description from a
 * same-named .xml file when one exists. It then sorts the files newest first, restores the
 * selection by file name and raises Changed. Changed is raised on that worker thread.
 */
namespace TorteVo
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.Contracts;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

	internal class MainFormModel
	{
		private string dataDir;

		public MainFormModel(string dataDir)
		{
			Contract.Assert(!String.IsNullOrWhiteSpace(dataDir));

			this.dataDir = dataDir;
			// Creates the directory up front so the later GetFiles scan does not fail on a missing
			// folder.
			if (!Directory.Exists(this.dataDir))
			{
				Directory.CreateDirectory(this.dataDir);
			}

			// -1 means nothing is selected until the first read.
			this.SelectedIndex = -1;
		}

		// http://stackoverflow.com/questions/7195713/what-does-the-event-keyword-do-in-c-sharp
		public event Action Changed;

		protected virtual void OnChanged()
		{
			// Copied to a local so a handler removed between the null check and the call cannot
			// cause a null invocation.
			var chandled = this.Changed;
			if (object.ReferenceEquals(chandled, null))
			{
				return;
			}

			chandled();
		}

		public IList<DDDFileInfo> Files { get; private set; }

		public string SelectedFile { get; set; }

		public int SelectedIndex { get; set; }

		internal void BeginReadFiles()
		{
			Task.Factory
				.StartNew(() => this.DoReadFiles())
				.ContinueWith(ExceptionHandling.Handler);
		}

		private void DoReadFiles()
		{
			var filePaths = Directory.GetFiles(this.dataDir, "*.ddd");
			var files = new List<DDDFileInfo>(filePaths.Length);

			foreach (var fileName in filePaths)
			{
				var file = new DDDFileInfo
				{
					FileName = fileName,
				};

				try
				{
					var descfilename = Path.ChangeExtension(fileName, "xml");
					if (File.Exists(descfilename))
					{
						file.Description = DDDDescSerializer.Deserialize(descfilename);
					}
				}
				catch (InvalidOperationException ex)
				{
					ExceptionHandling.Log(ex);
				}

				files.Add(file);
			}

			// Files without a description sort by DateTime's default value, so they land after
			// every dated file.
			this.Files = files
				.OrderByDescending(i => object.ReferenceEquals(i.Description, null) ? new DateTime() : i.Description.Date)
				.ToList();
			this.PickUpSelectedFile();
			this.OnChanged();
		} // DoReadFiles()

		private void PickUpSelectedFile()
		{
			// An empty or vanished previous name falls back to the first file, or -1 on an empty
			// list. A found name keeps its new position after sorting.
			if (string.IsNullOrEmpty(this.SelectedFile))
			{
				this.SelectedIndex = this.Files.Count > 0 ? 0 : -1;
			}
			else
			{
				var file = this.Files.FirstOrDefault(f => f.FileName == this.SelectedFile);
				if (object.ReferenceEquals(file, null))
				{
					this.SelectedIndex = this.Files.Count > 0 ? 0 : -1;
				}
				else
				{
					this.SelectedIndex = this.Files.IndexOf(file);
				}
			}

			if (this.SelectedIndex != -1)
				this.SelectedFile = this.Files[this.SelectedIndex].FileName;
		}

		internal void OpenFileInExplorer(int index)
		{
			try
			{
				var path = this.Files[index].FileName;
				if (!File.Exists(path))
				{
					return;
				}

				Process.Start("explorer.exe", string.Format("/select, {0}", path));
			}
			catch (Exception ex)
			{
				ExceptionHandling.Log(ex);
			}
		}
	}
}
