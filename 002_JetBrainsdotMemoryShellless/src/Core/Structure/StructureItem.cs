using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.Core.Structure
{
  /// <summary>
  /// A file or folder of a structure, known by its path relative to the structure's root.
  /// </summary>
  public abstract class StructureItem
  {
    protected StructureItem([NotNull] RelativePath relativePath)
    {
      RelativePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
    }

    [NotNull]
    public RelativePath RelativePath { get; }

    public static explicit operator string([NotNull] StructureItem item) => item.RelativePath.FullPath;
  }
}
