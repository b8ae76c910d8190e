/*
 * Enumerates injection tokens; its only member names the cache directory path.
 */
namespace JetBrains.dotMemory.DependencyInjection
{
  public enum Token
  {
    CacheDirectoryPath
  }
}
