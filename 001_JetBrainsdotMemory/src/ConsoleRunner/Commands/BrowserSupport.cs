/*
 * Turns the browser options into a browser to open, or into its display name. A browser is
 * requested only when a URL or a browser name is given. A named browser is found by a
 * case-insensitive substring match against the registered browsers' display names, and it must
 * match exactly one. With no name, the system default browser is used. Each lookup creates a local
 * host bound to a transient lifetime that ends when the method returns.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.dotMemory.Profiling.CommandLine;


namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class BrowserSupport
  {
    [NotNull] private readonly IHostManager myHostManager;

    public BrowserSupport([NotNull] IHostManager hostManager)
    {
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
    }


    public bool IsOpenBrowser([NotNull] BrowserOptions options)
    {
      // A URL alone is enough: the default browser is then used to open it.
      return options.Url != null || options.Browser != null;
    }

    [CanBeNull]
    public RunBrowserArgument GetRunBrowserArgument([NotNull] BrowserOptions options)
    {
      // Returns null when nothing should be opened, so callers can test the result rather than
      // calling IsOpenBrowser first.
      if (!IsOpenBrowser(options))
        return null;

      var browser = options.Browser != null
                      ? FindBrowser(options.Browser).Browser
                      : GetDefaultBrowser();

      return new RunBrowserArgument
      {
        Url = options.Url,
        Browser = browser,
      };
    }

    [CanBeNull]
    public string GetBrowserDisplayName([NotNull] BrowserOptions options)
    {
      if (!IsOpenBrowser(options))
        return null;

      if (options.Browser == null)
        return GetDefaultBrowserDisplayName();

      return FindBrowser(options.Browser).DisplayBrowser;
    }

    /// <summary>
    /// Throws an exit-code exception when the name fits no registered browser, or more than one.
    /// For example, with "Google Chrome" and "Firefox" registered, "chr" picks Chrome and "o" is
    /// ambiguous. Both messages list the candidate display names.
    /// </summary>
    private InternetBrowserInfo FindBrowser([NotNull] string displayName)
    {
      using (var lifetime = new TransientLifetime(nameof(FindBrowser)))
      {
        var host = HostUtil.CreateHost(new LocalHostParameters(), lifetime, myHostManager);
        var browsers = host.GetInternetBrowsers().ToArray();
        // The match is a substring test, not a whole-name test, so any unique part of a display
        // name is enough.
        var found = browsers.Where(x => x.DisplayBrowser.IndexOf(displayName, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray();
        if (found.Length == 0)
        {
          var text = new StringBuilder()
            .AppendFormat("The browser '{0}' isn't registered. Registered browsers are:", displayName)
            .AppendLine();

          foreach (var b in browsers)
            text.Append("  ").AppendLine(b.DisplayBrowser);

          text.AppendLine("You can specify browser by any unique part of its name.");

          throw DotMemoryExitCode.NoSuchBrowserException(text.ToString());
        }

        if (found.Length > 1)
        {
          var text = new StringBuilder()
            .AppendFormat("The name '{0}' is ambigous. Suitable browsers are:", displayName)
            .AppendLine();

          foreach (var b in found)
            text.Append("  ").AppendLine(b.DisplayBrowser);

          throw DotMemoryExitCode.AmbiguousChoiceException(text.ToString());
        }

        return found[0];
      }
    }

    /// <summary>
    /// Returns null if the default browser has no matching entry among the registered browsers.
    /// </summary>
    private string GetDefaultBrowserDisplayName()
    {
      using (var lifetime = new TransientLifetime(nameof(GetDefaultBrowserDisplayName)))
      {
        var host = HostUtil.CreateHost(new LocalHostParameters(), lifetime, myHostManager);
        var defaultBrowser = host.GetDefaultInternetBrowser();
        return host.GetInternetBrowsers().Where(x => x.Browser == defaultBrowser).Select(x => x.DisplayBrowser).FirstOrDefault();
      }
    }

    private string GetDefaultBrowser()
    {
      using (var lifetime = new TransientLifetime(nameof(GetDefaultBrowser)))
      {
        var host = HostUtil.CreateHost(new LocalHostParameters(), lifetime, myHostManager);
        return host.GetDefaultInternetBrowser();
      }
    }
  }
}
