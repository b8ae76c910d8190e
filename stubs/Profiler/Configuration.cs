// Stand-in for the profiler host's launch configuration (JetBrains.Profiler.*): what to profile and how, as data.
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows;
using JetBrains.Util;

namespace JetBrains.Profiler
{
  public enum RuntimeType
  {
    Unknown,
    Framework,
    CoreClr,
    Silverlight,
    Mono
  }
}

namespace JetBrains.Profiler.Configuration
{
  /// <summary>
  /// What the launcher starts or attaches to (Argument), where (HostParameters) and with which options.
  /// </summary>
  public sealed class ProfileConfiguration
  {
    public IHostParameters HostParameters { get; set; }
    public JetBrains.Profiler.Windows.Options.HostOptions HostOptions { get; set; }
    public CoreOptionsBase CoreOptions { get; set; }
    public InfoBase Info { get; set; }
    public ArgumentBase Argument { get; set; }
  }

  public abstract class InfoBase
  {
  }

  public abstract class ArgumentBase
  {
  }
}

namespace JetBrains.Profiler.Configuration.HostParameters
{
  public interface IHostParameters
  {
  }
}

namespace JetBrains.Profiler.Configuration.Options
{
  public enum ControlKind
  {
    /// <summary>The session is driven from outside: triggers, service messages, Ctrl-C.</summary>
    None,
    /// <summary>The profiled application itself drives the session through the profiling API.</summary>
    EmbeddedInApp
  }

  public abstract class CoreOptionsBase
  {
    public ControlKind ControlKind { get; set; }
  }
}

namespace JetBrains.Profiler.Windows
{
  public enum RequestedElevationLevel
  {
    AsInvoker,
    HighestAvailable,
    RequireAdministrator
  }
}

namespace JetBrains.Profiler.Windows.HostParameters
{
  public sealed class LocalHostParameters : IHostParameters
  {
    public RequestedElevationLevel RequestedElevationLevel { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Options
{
  public sealed class HostOptions
  {
    /// <summary>Child processes of a started process are profiled too.</summary>
    public bool ProfileChildProcesses { get; set; }
    /// <summary>Only processes whose executable fits one of these masks; all when empty.</summary>
    public string[] IncludeProcessMasks { get; set; }
    public string[] ExcludeProcessMasks { get; set; }
  }

  public sealed class CoreOptions : CoreOptionsBase
  {
    /// <summary>Where cores put their raw snapshots; the temp folder when null or empty.</summary>
    public string CoreTempPath { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Info
{
  public enum Collect
  {
    Nothing,
    Sampled,
    Full
  }

  public sealed class MemoryInfo : InfoBase
  {
    public bool CollectFinalizers { get; set; }
    public Collect CollectAllocations { get; set; } = Collect.Sampled;
  }
}

namespace JetBrains.Profiler.Windows.Argument
{
  public sealed class AttachArgument : ArgumentBase
  {
    public int ProcessId { get; set; }
    public RuntimeType RuntimeType { get; set; }
    public Version2 RuntimeVersion { get; set; }
  }

  /// <summary>An executable started with its arguments in its working folder.</summary>
  public sealed class StandaloneArgument : ArgumentBase
  {
    public string Executable { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
  }

  /// <summary>A .NET application started as `dotnet &lt;Application&gt; &lt;Arguments&gt;`.</summary>
  public sealed class NetCoreArgument : ArgumentBase
  {
    public string Application { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
  }

  /// <summary>Every .NET process that starts after the launch.</summary>
  public sealed class AnyNetProcessArgument : ArgumentBase
  {
  }

  public sealed class RunBrowserArgument
  {
    public string Url { get; set; }
    public string Browser { get; set; }
  }

  public sealed class IISArgument : ArgumentBase
  {
    public bool RunBrowser { get; set; }
    public RunBrowserArgument RunBrowserArgument { get; set; }
  }

  public sealed class IISExpressArgument : ArgumentBase
  {
    public string IISExpress { get; set; }
    public string ConfigFile { get; set; }
    public string Site { get; set; }
    public string AppFolder { get; set; }
    public bool RunBrowser { get; set; }
    public RunBrowserArgument RunBrowserArgument { get; set; }
  }

  public sealed class WcfHostArgument : ArgumentBase
  {
    public string WcfHost { get; set; }
    public string Library { get; set; }
    public string ConfigFile { get; set; }
    public string Client { get; set; }
    public string ClientArguments { get; set; }
  }

  public sealed class MetroArgument : ArgumentBase
  {
    public string DisplayName { get; set; }
    public string PackageFullName { get; set; }
    public string AppUserModelId { get; set; }
  }

  public sealed class WindowsServiceArgument : ArgumentBase
  {
    public string ServiceName { get; set; }
    public string Arguments { get; set; }
  }
}
