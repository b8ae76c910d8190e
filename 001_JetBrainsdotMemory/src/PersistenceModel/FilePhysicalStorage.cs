/*
 * Maps each named storage to a file of that name under a fixed base directory. It can check
 * whether the file exists, create it, open it for reading and delete it.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal;
using JetBrains.Util;

namespace JetBrains.dotMemory.PersistenceModel {
	
	[UsedImplicitly]
	public class FilePhysicalStorage : IPhysicalStorage {
		private readonly FileSystemPath myBaseDirectoryPath;

		public FilePhysicalStorage([NotNull] FileSystemPath baseDirectoryPath) {
			if (baseDirectoryPath == null) {
				throw new ArgumentNullException("baseDirectoryPath");
			}
			myBaseDirectoryPath = baseDirectoryPath;
		}

		public bool IsStorageExists([NotNull] string storageName) {
			if (storageName == null) {
				throw new ArgumentNullException("storageName");
			}
			return myBaseDirectoryPath.Combine(storageName).ExistsFile;
		}

		public Stream CreateStorage([NotNull] string storageName) {
			if (storageName == null) {
				throw new ArgumentNullException("storageName");
			}
			// CreateNew fails when the file already exists. Delete sharing lets the file be
			// deleted while this write stream is open.
			return myBaseDirectoryPath.Combine(storageName).OpenStream(FileMode.CreateNew, FileAccess.Write, FileShare.Delete);
		}

		public Stream OpenStorage([NotNull] string storageName) {
			if (storageName == null) {
				throw new ArgumentNullException("storageName");
			}
			// Other readers and deletion are allowed while the stream is open, but writers are
			// not.
			return myBaseDirectoryPath.Combine(storageName).OpenStream(FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
		}

		public void DeleteStorage([NotNull] string storageName) {
			if (storageName == null) {
				throw new ArgumentNullException("storageName");
			}
			myBaseDirectoryPath.Combine(storageName).DeleteFile();
		}
	}
}
