using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace wLibrary {
	/// <summary>
	/// Lists the files of one folder with their sizes and SHA-1 hashes, so that a client can update
	/// itself by fetching what differs. Hashers are registered under a key (add) and looked up with get.
	/// </summary>
	public class wHasher {
		public class Entry {
			/// <summary>Path relative to the folder, with '/' between parts.</summary>
			public string name;
			public long size;
			public string hash;
		}

		private class CachedHash {
			public long size;
			public DateTime lastWriteTimeUtc;
			public string hash;
		}

		private static readonly ConcurrentDictionary<string, wHasher> hasherMap = new ConcurrentDictionary<string, wHasher>(StringComparer.OrdinalIgnoreCase);

		private readonly ConcurrentDictionary<string, CachedHash> hashMap = new ConcurrentDictionary<string, CachedHash>(StringComparer.OrdinalIgnoreCase);
		private readonly object hashLock = new object();

		public string directory;
		/// <summary>The updater's own files, relative to the folder; it cannot replace them while it runs.</summary>
		public string[] updaterFileNames;

		/// <summary>
		/// Registers directory under key, replacing any hasher of that key. updaterFileNames are
		/// left out of the lists given to the updater.
		/// </summary>
		public static wHasher add(string key, string directory, params string[] updaterFileNames) {
			return hasherMap[key] = new wHasher {
				directory = Path.GetFullPath(directory),
				updaterFileNames = updaterFileNames ?? new string[0],
			};
		}

		public static wHasher get(string key) {
			return key != null && hasherMap.TryGetValue(key, out var hasher) ? hasher : null;
		}

		/// <summary>
		/// Every file under the folder, sorted by name. A hash is kept while the file's size and
		/// write time stay the same, unless isRehash asks for all files to be read again. Throws
		/// DirectoryNotFoundException when the folder is missing; a file that cannot be read is left out.
		/// </summary>
		public List<Entry> get(bool isFromUpdater, bool isRehash) {
			var baseLength = this.directory.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
			var entries = new List<Entry>();

			lock (this.hashLock) {
				foreach (var filePath in Directory.EnumerateFiles(this.directory, "*", SearchOption.AllDirectories)) {
					var name = filePath.Substring(baseLength).Replace(Path.DirectorySeparatorChar, '/');

					if (isFromUpdater && this.updaterFileNames.Any(i => string.Equals(i.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase))) {
						continue;
					}

					try {
						var fileInfo = new FileInfo(filePath);

						if (isRehash || !this.hashMap.TryGetValue(filePath, out var cached) || cached.size != fileInfo.Length || cached.lastWriteTimeUtc != fileInfo.LastWriteTimeUtc) {
							using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							using (var sha1 = SHA1.Create()) {
								cached = new CachedHash {
									size = fileInfo.Length,
									lastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
									hash = wCommon.bytesToHexString(sha1.ComputeHash(stream)),
								};
							}
							this.hashMap[filePath] = cached;
						}

						entries.Add(new Entry { name = name, size = cached.size, hash = cached.hash });
					} catch {
					}
				}
			}

			entries.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
			return entries;
		}
	}
}
