// Stands in for the update-check service (JetBrains.Application.Updates): no network; it checks nothing and says so in the log.
using System;
using JetBrains.Annotations;
using JetBrains.Application.Updates.Metadata;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Updates
{
  public static class UpdatesManager
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(UpdatesManager));

    public static void CheckForConsoleUpdates([NotNull] ProductDetails product)
    {
      if (product == null)
        throw new ArgumentNullException(nameof(product));
      ourLogger.Info("No update check for {0}: this build has no update service, nothing was checked", product.Name);
    }
  }
}

namespace JetBrains.Application.Updates.Metadata
{
  /// <summary>
  /// The product an update check is for.
  /// </summary>
  public sealed class ProductDetails
  {
    public static readonly ProductDetails DotMemoryConsole = new ProductDetails("dotmemory console");
    public static readonly ProductDetails DotMemoryConsoleUnderTeamCity = new ProductDetails("dotmemory console on a build server");

    private ProductDetails(string name)
    {
      Name = name;
    }

    [NotNull]
    public string Name { get; }
  }
}
