/*
 * Hands out binary readers over sections of a multi-file snapshot, keeping one pool of readers per
 * satellite file index. A reader is taken from its file's pool for the caller's lifetime and set
 * to the requested section's start, size and type on each call. Readers are created lazily, each
 * opening its satellite file. The opened regions are disposed when the accessor's lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotMemory.DependencyInjection;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.BL;
using JetBrains.Profiler.Snapshot.Storage.Impl;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.dotMemory.PersistenceModel {
	public class SnapshotDataAccessor : ISnapshotData {
		private readonly Lifetime myLifetime;
		private readonly FileSystemPath myIndexFilePath;

		/// <summary>
		/// Guards only the pool dictionary. Reader creation uses mySyncRoot, because the pool calls
		/// its factory outside this lock.
		/// </summary>
		private readonly object myFileReaderPoolsAccess = new object();
		private readonly object mySyncRoot = new object();
		private readonly Dictionary<ushort, ObjectPool<GentleBinaryReader<StreamReadOnlyRegion>>> myFileReaderPools = new Dictionary<ushort, ObjectPool<GentleBinaryReader<StreamReadOnlyRegion>>>();

		public SnapshotDataAccessor([NotNull] FileSystemPath indexFilePath, [NotNull] Lifetime lifetime) {
			if (lifetime == null) {
				throw new ArgumentNullException("lifetime");
			}
			if (indexFilePath == null) {
				throw new ArgumentNullException("indexFilePath");
			}
			myLifetime = lifetime;
			myIndexFilePath = indexFilePath;
		}

		public BinaryReader GetReader(MultiFileSnapshotSectionDescriptor sectionDescriptor, Lifetime lifetime) {
			ObjectPool<GentleBinaryReader<StreamReadOnlyRegion>> pool;
			lock (myFileReaderPoolsAccess) {
				// The factory captures this first descriptor, but it uses only its FileIndex,
				// which matches the pool's key.
				pool = myFileReaderPools.GetOrCreateValue(sectionDescriptor.FileIndex, () => new ObjectPool<GentleBinaryReader<StreamReadOnlyRegion>>(() => CreateSectionBinaryReader(sectionDescriptor)));
			}
			var reader = pool.GetObject(lifetime);
			reader.Stream.Initialize(sectionDescriptor.Start, sectionDescriptor.Size, sectionDescriptor.SectionType);
			return reader;
		}

		private GentleBinaryReader<StreamReadOnlyRegion> CreateSectionBinaryReader(MultiFileSnapshotSectionDescriptor sectionDescriptor) {
			lock (mySyncRoot) {
				var fileName = MultiFileSnapshotStorage.GetSatteliteFileName(myIndexFilePath, sectionDescriptor.FileIndex);

				var region = new StreamReadOnlyRegion(fileName.OpenFileForReading());
				myLifetime.AddDispose(region);

				return new GentleBinaryReader<StreamReadOnlyRegion>(region);
			}
		}
	}
}
