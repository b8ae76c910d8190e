/*
 * Names three graph kinds: direct, reverse and dominator tree.
 */
namespace JetBrains.dotMemory.DependencyInjection
{
  public enum GraphKind
  {
    Direct,
    Reverse,
    DominatorTree
  }
}
