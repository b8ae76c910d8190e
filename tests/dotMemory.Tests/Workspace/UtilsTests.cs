/*
 * Checks two helpers. ExceptionAggregator keeps running Try steps after one throws, and ThrowIfAny
 * reports every failure in step order in one AggregateException. MakeUniqueFile on a taken name
 * inserts a bracketed number before the extension.
 */
using System;
using System.Linq;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.Utils;
using JetBrains.Util;
using Xunit;

namespace dotMemory.Tests.Workspace
{
  public sealed class UtilsTests
  {
    [Fact]
    public void ExceptionAggregatorThrowsFailuresOfAllSteps()
    {
      var aggregator = new ExceptionAggregator()
        .Try(() => throw new InvalidOperationException("a"))
        .Try(() => throw new ArgumentException("b"));

      var e = Assert.Throws<AggregateException>(() => aggregator.ThrowIfAny());
      Assert.Equal(new[] { "a", "b" }, e.InnerExceptions.Select(x => x.Message));
    }

    [Fact]
    public void UniqueFileGetsNumberWhenNameIsTaken()
    {
      var dir = FileSystemDefinition.CreateTemporaryDirectory();
      try
      {
        (dir / "name.ext").WriteAllText("", System.Text.Encoding.UTF8);
        // name.ext exists, so the first free name is name.[1].ext.
        Assert.Equal(dir / "name.[1].ext", (dir / "name.ext").MakeUniqueFile());
      }
      finally
      {
        dir.DeleteDirectory();
      }
    }
  }
}
