/*
 * Serilog file lifecycle hook that starts a background task each time a log file is opened. The
 * task zips the newest other log of the same rolling series, then deletes the oldest zip archives
 * beyond a count. The opened stream is passed through unchanged. A flag plus a lock keeps one such
 * task working at a time; openings that find it busy skip the work.
 */
using Serilog.Sinks.File;
using System.Text;
using System.IO.Compression;

namespace JalveBex.Core.Infrastructure.Logging
{
	public class EarlyCompressHook(string logsDirectory, int maxFiles) : FileLifecycleHooks
	{
		private readonly string _logsDirectory = logsDirectory;
		private readonly int _maxFiles = maxFiles;
		private bool _isCompressionRunning;
		private readonly object _lock = new();

		public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
		{
			RunAsyncOnce(() =>
			{
				CompressLogs(path);
				KeepMaxFiles();
			});

			return base.OnFileOpened(path, underlyingStream, encoding);
		}

		public override void OnFileDeleting(string path)
		{
		}

		private void CompressLogs(string actualFile)
		{
			var directoryInfo = new DirectoryInfo(_logsDirectory);

			// The file just opened is excluded so the active log is never zipped, and only logs of
			// the same rolling series are considered; with no other such .log there is nothing to do.
			var fileInfo = directoryInfo.GetFiles("*.log").Where(w => w.FullName != actualFile && IsSameLogSeries(w.Name, actualFile)).MaxBy(x => x.CreationTimeUtc);

			if (fileInfo == null)
			{
				return;
			}

			// The archive takes the log's name with a .zip extension; Update mode creates it or
			// adds to an existing one.
			using var archive = ZipFile.Open(Path.ChangeExtension(fileInfo.FullName, "zip"), ZipArchiveMode.Update);
			archive.CreateEntryFromFile(fileInfo.FullName, fileInfo.Name);
			File.Delete(fileInfo.FullName);
		}

		private static bool IsSameLogSeries(string candidateName, string actualFile)
		{
			// Rolling suffixes are stripped: for JalveBex123_4.log the stem is JalveBex, so
			// JalveBex12.log matches and JalveBexOld.log does not.
			var stem = Path.GetFileNameWithoutExtension(actualFile).TrimEnd("0123456789_".ToCharArray());
			var name = Path.GetFileNameWithoutExtension(candidateName);

			return name.StartsWith(stem, StringComparison.Ordinal)
				&& name[stem.Length..].All(c => char.IsDigit(c) || c == '_');
		}

		private void KeepMaxFiles()
		{
			var directoryInfo = new DirectoryInfo(_logsDirectory);

			var fileInfos = directoryInfo.GetFiles("*.zip").OrderBy(o => o.CreationTimeUtc).ToList();

			// With 7 zips and a limit of 5, the 2 oldest by creation time are deleted.
			var filesOverLimit = fileInfos.Count - _maxFiles;

			if (filesOverLimit <= 0)
			{
				return;
			}

			var filesToRemove = fileInfos.Take(filesOverLimit);

			foreach (var fileInfo in filesToRemove)
			{
				File.Delete(fileInfo.FullName);
			}
		}

		private void RunAsyncOnce(Action action)
		{
			Task.Run(() =>
			{
				if (_isCompressionRunning)
				{
					return;
				}

				lock (_lock)
				{
					try
					{
						_isCompressionRunning = true;
						action();
					}
					finally
					{
						_isCompressionRunning = false;
					}
				}
			});
		}
	}
}
