using System;
using System.IO;

namespace Evdevo.BrisaRa
{
	public class RollingFileTraceListener : System.Diagnostics.TraceListener
	{
		private string filePathFormat;
		private int fileSize;
		private int fileCount;

		private StreamWriter currentWriter;
		private int currentFileIndex;

		/// <summary>
		/// initializeData holds "pathFormat;maxBytes;fileCount". The format receives the file index
		/// as {0} and the AppDomain id as {1}.
		/// </summary>
		public RollingFileTraceListener(string initializeData)
		{
			string[] parts = initializeData.Split(';');

			this.filePathFormat = parts[0];
			this.fileSize = int.Parse(parts[1]);
			this.fileCount = int.Parse(parts[2]);
		}

		public override void Write(string message)
		{
			this.EnsureFile();
			if (this.NeedIndent)
				this.WriteIndent();
			this.currentWriter.Write(message);
		}

		public override void WriteLine(string message)
		{
			this.EnsureFile();
			if (this.NeedIndent)
				this.WriteIndent();
			this.currentWriter.WriteLine(message);
			this.NeedIndent = true;
		}

		public override void Flush()
		{
			this.EnsureFile();
			this.currentWriter.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
			{
				if (this.currentWriter != null)
					this.currentWriter.Dispose();
			}
		}

		private string GetFilePath(int fileIndex)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.filePathFormat.FormatV(fileIndex, AppDomain.CurrentDomain.Id));
		}

		private void EnsureFile()
		{
			if (this.currentWriter == null)
			{
				// On first write, skips existing full files but never moves past the last index,
				// so a restart appends to the last slot even when that file is full.
				while (this.currentFileIndex < this.fileCount - 1 && new FileInfo(this.GetFilePath(this.currentFileIndex)).SafeNav(fi => fi.Exists && fi.Length >= this.fileSize))
					this.currentFileIndex += 1;
				this.currentWriter = File.AppendText(this.GetFilePath(this.currentFileIndex));
			}
			else if (this.currentWriter.BaseStream.Position >= this.fileSize)
			{
				Extensions.DisposeQuietly(ref this.currentWriter);
				this.currentFileIndex += 1;

				// Wraps back to file 0. CreateText truncates it, so the oldest log is overwritten.
				if (this.currentFileIndex == this.fileCount)
					this.currentFileIndex = 0;

				this.currentWriter = File.CreateText(this.GetFilePath(this.currentFileIndex));
			}
		}
	}
}
