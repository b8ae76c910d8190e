/*
 * Checks that a file or folder can be written by really creating a file and deleting it again.
 * Access and I/O failures become the non-writable-path exit exception, and any other exception is
 * rethrown as is.
 */
using System;
using System.IO;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  internal static class PathUtils
  {
    public static void EnsureFolderWritable(FileSystemPath path)
    {
      // The probe file name carries the current UTC tick count, which makes a clash with an
      // existing file unlikely.
      EnsureFileWritable(path / $".dummy-{DateTime.UtcNow.Ticks}");
    }

    public static void EnsureFileWritable(FileSystemPath filePath)
    {
      try
      {
        using (filePath.OpenFileForWriting())
        {
        }

        // A failed delete is logged and ignored, since the write already succeeded.
        Logger.CatchIgnore(filePath.DeleteFile);
      }
      catch (Exception ex)
      {
        if (ex is UnauthorizedAccessException or IOException)
        {
          throw DotMemoryExitCode.NonWritablePathException(filePath);
        }

        throw;
      }
    }
  }
}
