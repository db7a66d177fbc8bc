using System;
using System.IO;

namespace wLibrary
{
	/// <summary>
	/// A file's state read afresh on every access; times and attributes can be set.
	/// </summary>
	public class wFileInfo
	{
		public string fileName { get; }

		public wFileInfo(string path)
		{
			fileName = path;
		}

		public bool exists => File.Exists(fileName) || Directory.Exists(fileName);

		public bool existsAndIsFile => File.Exists(fileName);

		// 0 when the file does not exist.
		public long length => existsAndIsFile ? new FileInfo(fileName).Length : 0;

		public DateTime lastWriteTimeUtc
		{
			get { return File.GetLastWriteTimeUtc(fileName); }
			set { File.SetLastWriteTimeUtc(fileName, value); }
		}

		public FileAttributes fileAttributes
		{
			get { return File.GetAttributes(fileName); }
			set { File.SetAttributes(fileName, value); }
		}
	}
}
