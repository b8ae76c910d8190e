/*
 * Presents an indexable sequence of section accessors as an ISectionGroupCollection. Enumeration,
 * Count and the indexer all forward straight to the wrapped sequence, which is held by reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class SectionGroupCollection : ISectionGroupCollection
  {
    public SectionGroupCollection([NotNull] IIndexable<ISectionAccessor> sectionGroups)
    {
      // Rejecting null here lets every member forward without further checks.
      if (sectionGroups == null) throw new ArgumentNullException("sectionGroups");

      mySectionGroups = sectionGroups;
    }

    #region ISectionGroupCollection

    public IEnumerator<ISectionAccessor> GetEnumerator()
    {
      return mySectionGroups.GetEnumerator();
    }

    /// <summary>
    /// The non-generic enumerator reuses the generic one, so both walk the same sequence.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public int Count => mySectionGroups.Count;

    public ISectionAccessor this[int index] => mySectionGroups[index];

    #endregion
    #region mine members

    readonly IIndexable<ISectionAccessor> mySectionGroups;

    #endregion
  }
}
