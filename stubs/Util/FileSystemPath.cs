// Replaces the platform's path type (JetBrains.Util.FileSystemPath): an absolute or empty path with file operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JetBrains.Util
{
  /// <summary>
  /// Models file-system paths as immutable full-path text: Parse makes text absolute and strips
  /// trailing separators, the / operators join parts and parse the result again, and the file and
  /// folder members pass the path text to System.IO. RelativePath keeps slash-separated text
  /// relative to some folder. FileSystemDefinition makes FileSystemPath equality ignore case only
  /// on Windows, and creates uniquely named temporary files and folders.
  /// </summary>
  public enum FileSystemPathInternStrategy
  {
    INTERN,
    DO_NOT_INTERN
  }

  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public enum Existence
    {
      Missing,
      File,
      Directory
    }

    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public bool IsEmpty => FullPath.Length == 0;

    /// <summary>
    /// A relative text is taken against the current folder; text with invalid characters throws.
    /// </summary>
    public static FileSystemPath Parse(string path, FileSystemPathInternStrategy strategy = FileSystemPathInternStrategy.DO_NOT_INTERN)
    {
      if (path == null)
        throw new ArgumentNullException(nameof(path));
      if (path.Trim().Length == 0)
        return Empty;
      // The intern strategy argument is ignored in this stub, so each call builds a new instance;
      // in the platform, INTERN makes Parse intern the path.
      return new FileSystemPath(Normalize(Path.GetFullPath(path)));
    }

    /// <summary>
    /// Gives Empty where Parse would throw.
    /// </summary>
    public static FileSystemPath TryParse(string path)
    {
      try
      {
        return path == null ? Empty : Parse(path);
      }
      catch (Exception)
      {
        return Empty;
      }
    }

    private static string Normalize(string path)
    {
      var root = Path.GetPathRoot(path) ?? "";
      return path.Length > root.Length ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
    }

    public static FileSystemPath operator /(FileSystemPath path, string relative)
    {
      if (path == null)
        throw new ArgumentNullException(nameof(path));
      if (string.IsNullOrEmpty(relative))
        return path;
      return Parse(path.IsEmpty ? relative : Path.Combine(path.FullPath, relative));
    }

    public static FileSystemPath operator /(FileSystemPath path, RelativePath relative)
    {
      return path / relative?.FullPath;
    }

    public FileSystemPath Directory
    {
      get
      {
        var parent = IsEmpty ? null : Path.GetDirectoryName(FullPath);
        return string.IsNullOrEmpty(parent) ? Empty : new FileSystemPath(parent);
      }
    }

    public string Name => IsEmpty ? "" : Path.GetFileName(FullPath);

    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(Name);

    public string ExtensionWithDot => Path.GetExtension(Name);

    public FileSystemPath ChangeExtension(string extensionWithDot)
    {
      return new FileSystemPath(Path.ChangeExtension(FullPath, extensionWithDot));
    }

    public Existence Exists
    {
      get
      {
        if (!IsEmpty && File.Exists(FullPath))
          return Existence.File;
        if (!IsEmpty && System.IO.Directory.Exists(FullPath))
          return Existence.Directory;
        return Existence.Missing;
      }
    }

    public bool ExistsFile => Exists == Existence.File;

    public bool ExistsDirectory => Exists == Existence.Directory;

    public FileSystemPath CreateDirectory()
    {
      System.IO.Directory.CreateDirectory(FullPath);
      return this;
    }

    /// <summary>
    /// The files directly in this folder whose names fit the wildcard; none for a missing folder.
    /// </summary>
    public List<FileSystemPath> GetChildFiles(string wildcard = "*")
    {
      var result = new List<FileSystemPath>();
      if (ExistsDirectory)
        foreach (var file in System.IO.Directory.GetFiles(FullPath, wildcard))
          result.Add(new FileSystemPath(file));
      return result;
    }

    public List<FileSystemPath> GetChildDirectories()
    {
      var result = new List<FileSystemPath>();
      if (ExistsDirectory)
        foreach (var directory in System.IO.Directory.GetDirectories(FullPath))
          result.Add(new FileSystemPath(directory));
      return result;
    }

    public Stream OpenStream(FileMode mode, FileAccess access, FileShare share)
    {
      return new FileStream(FullPath, mode, access, share);
    }

    public Stream OpenFileForReading()
    {
      return OpenStream(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Creates the file, or empties an existing one.
    /// </summary>
    public Stream OpenFileForWriting()
    {
      return OpenStream(FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public void WriteAllText(string text, Encoding encoding)
    {
      File.WriteAllText(FullPath, text, encoding);
    }

    public string ReadAllText(Encoding encoding)
    {
      return File.ReadAllText(FullPath, encoding);
    }

    public void MoveFile(FileSystemPath destination, bool overwrite = false)
    {
      File.Move(FullPath, destination.FullPath, overwrite);
    }

    /// <summary>
    /// A missing file is no error.
    /// </summary>
    public void DeleteFile()
    {
      if (ExistsFile)
        File.Delete(FullPath);
    }

    /// <summary>
    /// Removes the folder with all it holds; a missing folder is no error.
    /// </summary>
    public void DeleteDirectory()
    {
      if (ExistsDirectory)
        System.IO.Directory.Delete(FullPath, true);
    }

    public FileSystemPath ToAbsolutePath(FileSystemPath basePath)
    {
      return IsEmpty || Path.IsPathFullyQualified(FullPath) ? this : basePath / FullPath;
    }

    public RelativePath MakeRelativeTo(FileSystemPath basePath)
    {
      return RelativePath.Parse(Path.GetRelativePath(basePath.FullPath, FullPath));
    }

    public Uri ToUri()
    {
      return new Uri(FullPath);
    }

    public bool Equals(FileSystemPath other)
    {
      return other != null && string.Equals(FullPath, other.FullPath, FileSystemDefinition.PathStringComparison);
    }

    public override bool Equals(object obj) => Equals(obj as FileSystemPath);

    public override int GetHashCode() => FileSystemDefinition.PathStringEquality.GetHashCode(FullPath);

    public override string ToString() => FullPath;
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path)
    {
      return path == null || path.IsEmpty;
    }
  }

  /// <summary>
  /// A path relative to some folder, kept as the text given, with '/' or '\' as separators.
  /// </summary>
  public sealed class RelativePath
  {
    public static readonly RelativePath Empty = new RelativePath("");

    private RelativePath(string path)
    {
      FullPath = path;
    }

    public string FullPath { get; }

    public bool IsEmpty => FullPath.Length == 0;

    public static RelativePath Parse(string path)
    {
      if (path == null)
        throw new ArgumentNullException(nameof(path));
      if (Path.IsPathFullyQualified(path))
        throw new ArgumentException("Not a relative path: " + path, nameof(path));
      return new RelativePath(path.Replace('\\', '/').TrimEnd('/'));
    }

    public static RelativePath operator /(RelativePath path, string relative)
    {
      return string.IsNullOrEmpty(relative) ? path : Parse(path.IsEmpty ? relative : path.FullPath + "/" + relative);
    }

    public string Name
    {
      get
      {
        var index = FullPath.LastIndexOf('/');
        return index < 0 ? FullPath : FullPath.Substring(index + 1);
      }
    }

    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(Name);

    public static explicit operator string(RelativePath path) => path.FullPath;

    public override bool Equals(object obj) => obj is RelativePath other && other.FullPath == FullPath;

    public override int GetHashCode() => FullPath.GetHashCode();

    public override string ToString() => FullPath;
  }

  public static class FileSystemDefinition
  {
    public static readonly StringComparison PathStringComparison =
      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static readonly StringComparer PathStringEquality =
      OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Creates a new folder with a unique name in the given folder, or in the temp folder when none is given.
    /// </summary>
    public static FileSystemPath CreateTemporaryDirectory(FileSystemPath parent = null, string prefix = null)
    {
      var folder = parent.IsNullOrEmpty() ? FileSystemPath.Parse(Path.GetTempPath()) : parent;
      while (true)
      {
        var candidate = folder / ((prefix ?? "") + Guid.NewGuid().ToString("N").Substring(0, 12));
        if (candidate.Exists != FileSystemPath.Existence.Missing)
          continue;
        return candidate.CreateDirectory();
      }
    }

    /// <summary>
    /// Creates a new empty file with a unique name and the given extension.
    /// </summary>
    public static FileSystemPath CreateTemporaryFile(FileSystemPath parent = null, string extensionWithDot = null, string prefix = null)
    {
      var folder = parent.IsNullOrEmpty() ? FileSystemPath.Parse(Path.GetTempPath()) : parent;
      folder.CreateDirectory();
      while (true)
      {
        var candidate = folder / ((prefix ?? "") + Guid.NewGuid().ToString("N").Substring(0, 12) + (extensionWithDot ?? ""));
        try
        {
          using (candidate.OpenStream(FileMode.CreateNew, FileAccess.Write, FileShare.None))
            return candidate;
        }
        catch (IOException) when (candidate.Exists != FileSystemPath.Existence.Missing)
        {
        }
      }
    }
  }
}
