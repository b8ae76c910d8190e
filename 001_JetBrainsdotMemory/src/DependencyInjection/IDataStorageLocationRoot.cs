/*
 * Abstracts creating a named data storage location with a given persistence lifetime.
 */
using JetBrains.Common.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  public interface IDataStorageLocationRoot
  {
    DataStorageLocation CreateLocation(string directoryName, PersistenceLifetime persistenceLifetime);
  }
}
