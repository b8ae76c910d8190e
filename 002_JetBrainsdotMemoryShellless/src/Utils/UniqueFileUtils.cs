using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Utils
{
  public static class UniqueFileUtils
  {
    /// <summary>
    ///   Returns a file path with a new name in the current or a new unique resulting directory.
    /// </summary>
    /// <param name="filePath">The path to a target file.</param>
    /// <returns>The path with unque directory or file name.</returns>
    public static FileSystemPath MakeUniqueFile([NotNull] this FileSystemPath filePath)
    {
      // A path with no directory part skips creating a folder.
      var dir = filePath.Directory;
      if (!dir.IsEmpty)
        dir.CreateDirectory();
      if (TryCreateNewFile(filePath))
        return filePath;

      var nameWithoutExt = filePath.NameWithoutExtension;
      var ext = filePath.ExtensionWithDot;
      // Tries "name.[1].ext" up to "name.[16].ext" after the plain name.
      for (var attempt = 1; attempt <= 16; attempt++)
      {
        var newPath = dir / $"{nameWithoutExt}.[{attempt}]{ext}";
        if (TryCreateNewFile(newPath))
          return newPath;
      }

      throw new IOException("Unable to create uniquely named file."); // should not happen, but if it does we can investigate
    }

    private static bool TryCreateNewFile(FileSystemPath path)
    {
      try
      {
        // CreateNew fails if the file exists, so creating the empty file both checks and reserves
        // the name.
        using (path.OpenStream(FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
        }
      }
      catch (Exception) when (path.Exists != FileSystemPath.Existence.Missing)
      {
        return false;
      }

      return true;
    }
  }
}
