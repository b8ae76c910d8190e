namespace JetBrains.dotMemory.Assembler
{
  /// <summary>
  /// Creates the services of a scope by their type, or by their type and tag.
  /// </summary>
  public interface IFactory
  {
    T Create<T>();

    /// <summary>
    /// A factory that creates what is registered under the tag.
    /// </summary>
    IFactory UsingTag(object tag);
  }
}
