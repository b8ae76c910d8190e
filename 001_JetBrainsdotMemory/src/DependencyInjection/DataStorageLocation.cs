/*
 * Holds a pair of state and cache directory paths and makes named subdirectory pairs whose
 * existence follows a persistence lifetime. CreateLocation joins the name to both roots, creates
 * both subdirectories when the lifetime's bracket opens and deletes them when it closes. It
 * returns a new location for the pair, which can itself create further nested locations.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class DataStorageLocation : IDataStorageLocationRoot
  {
    public readonly FileSystemPath StateDirectoryPath;
    public readonly FileSystemPath CacheDirectoryPath;

    public DataStorageLocation([NotNull] FileSystemPath stateDirectoryPath, [NotNull] FileSystemPath cacheDirectoryPath)
    {
      if (stateDirectoryPath == null)
        throw new ArgumentNullException(nameof(stateDirectoryPath));
      if (cacheDirectoryPath == null)
        throw new ArgumentNullException(nameof(cacheDirectoryPath));

      StateDirectoryPath = stateDirectoryPath;
      CacheDirectoryPath = cacheDirectoryPath;
    }

    /// <summary>
    /// For example, the name "x" under roots S and C gives S\x and C\x; the same name under a given
    /// root always maps to the same paths.
    /// </summary>
    public DataStorageLocation CreateLocation([NotNull] string directoryName, [NotNull] PersistenceLifetime persistenceLifetime)
    {
      if (directoryName == null)
        throw new ArgumentNullException(nameof(directoryName));
      if (persistenceLifetime == null)
        throw new ArgumentNullException(nameof(persistenceLifetime));

      FileSystemPath stateDirectoryPath = StateDirectoryPath.Combine(directoryName);
      FileSystemPath cacheDirectoryPath = CacheDirectoryPath.Combine(directoryName);

      // The bracket pairs directory creation with deletion of both directories when the lifetime
      // terminates, so the directories live only as long as persistenceLifetime.
      persistenceLifetime.AsLifetime().AddBracket(() =>
      {
        stateDirectoryPath.CreateDirectory();
        cacheDirectoryPath.CreateDirectory();
      }, () =>
      {
        stateDirectoryPath.Delete();
        cacheDirectoryPath.Delete();
      });

      return new DataStorageLocation(stateDirectoryPath, cacheDirectoryPath);
    }
  }

  public interface IDataStorageLocationRoot : IDataStorageLocation
  {
    DataStorageLocation CreateLocation([NotNull] string directoryName, [NotNull] PersistenceLifetime persistenceLifetime);
  }
}
