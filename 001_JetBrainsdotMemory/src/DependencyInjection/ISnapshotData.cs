/*
 * Supplies a binary reader for one snapshot section, scoped to a caller-supplied lifetime.
 */
using System.IO;
using JetBrains.dotMemory.Dal;
using JetBrains.DataFlow;

namespace JetBrains.dotMemory.DependencyInjection
{
  public interface ISnapshotData
  {
    BinaryReader GetReader(MultiFileSnapshotSectionDescriptor sectionDescriptor, Lifetime lifetime);
  }
}
