// Stand-in for the platform's memory-mapped storage reader (JetBrains.Common.MemoryMappedStorage): reads a file that its writer is still appending to.
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Common.MemoryMappedStorage
{
  public interface IReadonlyMemoryMappedStorage
  {
    /// <summary>
    /// The bytes written so far; it grows while the writer appends.
    /// </summary>
    long Length { get; }

    /// <summary>
    /// Reads up to count bytes from the position on; returns how many it read (0 at the end).
    /// </summary>
    int Read(long position, [NotNull] byte[] buffer, int offset, int count);
  }

  public static class MemoryMappedStorageFactory
  {
    /// <summary>
    /// Opens the file of the handle once more for reading, from the offset on, until the lifetime
    /// ends; the handle may be disposed afterwards.
    /// </summary>
    [NotNull]
    public static IReadonlyMemoryMappedStorage OpenRead(Lifetime lifetime, [NotNull] FileStream handle, long offset)
    {
      if (handle == null)
        throw new ArgumentNullException(nameof(handle));
      var stream = new FileStream(handle.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      lifetime.OnTermination(stream.Dispose);
      return new FileStorage(stream, offset);
    }

    private sealed class FileStorage : IReadonlyMemoryMappedStorage
    {
      private readonly FileStream myStream;
      private readonly long myOffset;

      public FileStorage(FileStream stream, long offset)
      {
        myStream = stream;
        myOffset = offset;
      }

      public long Length => Math.Max(0, RandomAccess.GetLength(myStream.SafeFileHandle) - myOffset);

      public int Read(long position, byte[] buffer, int offset, int count)
      {
        return RandomAccess.Read(myStream.SafeFileHandle, buffer.AsSpan(offset, count), myOffset + position);
      }
    }
  }
}
