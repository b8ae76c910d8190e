using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Core.Foundation
{
  /// <summary>
  /// A reference to an entity that a data source keeps filling.
  /// </summary>
  public interface IEntityRef<out T>
  {
    /// <summary>
    /// Gives the entity at once; it keeps taking in new data until the lifetime ends.
    /// </summary>
    T GetEntitySync(Lifetime lifetime);
  }
}
