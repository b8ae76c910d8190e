/*
 * Pairs a structure item with the root folder it lives under. The item's relative path becomes a
 * full path by joining it to that root. ToRooted swaps the item for another kind of item while
 * keeping the same root.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.Core.Structure
{
  /// <summary>
  /// A structure item placed under a root folder on disk.
  /// </summary>
  public sealed class Rooted<T> where T : StructureItem
  {
    public Rooted([NotNull] FileSystemPath root, [NotNull] T item)
    {
      Root = root ?? throw new ArgumentNullException(nameof(root));
      Item = item ?? throw new ArgumentNullException(nameof(item));
    }

    [NotNull]
    public FileSystemPath Root { get; }

    [NotNull]
    public T Item { get; }

    [NotNull]
    public Rooted<TNew> ToRooted<TNew>([NotNull] Func<T, TNew> map) where TNew : StructureItem
    {
      if (map == null)
        throw new ArgumentNullException(nameof(map));
      return new Rooted<TNew>(Root, map(Item));
    }

    [NotNull]
    public FileSystemPath ToAbsolutePath()
    {
      return Root / Item.RelativePath;
    }
  }
}
