// Stand-in for the profiler host (JetBrains.Profiler, .Host, .Windows.Impl): the host manager and the local host that lists the processes a core can attach to.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.HabitatDetector;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;

namespace JetBrains.HabitatDetector
{
  public enum JetArchitecture
  {
    Unknown,
    X86,
    X64,
    Arm,
    Arm64
  }

  public static class JetArchitectureEx
  {
    /// <summary>
    /// The lower-case platform id, as "x64".
    /// </summary>
    [NotNull]
    public static string ToPlatformIdName(this JetArchitecture architecture) => architecture.ToString().ToLowerInvariant();
  }
}

namespace JetBrains.Profiler
{
  /// <summary>
  /// What the hosts and the profiling runs of one program share: its lifetime and its threading.
  /// </summary>
  public interface IHostManager
  {
    /// <summary>
    /// Every profiling run closes when it ends.
    /// </summary>
    Lifetime Lifetime { get; }

    [NotNull] IThreading Threading { get; }
  }
}

namespace JetBrains.Profiler.Windows.Impl
{
  public sealed class WindowsHostManager : IHostManager
  {
    public WindowsHostManager(Lifetime lifetime, [NotNull] IThreading threading)
    {
      Lifetime = lifetime;
      Threading = threading ?? throw new ArgumentNullException(nameof(threading));
    }

    public Lifetime Lifetime { get; }

    public IThreading Threading { get; }
  }
}

namespace JetBrains.Profiler.Host
{
  public sealed class RuntimeInfo
  {
    public RuntimeInfo(RuntimeType type, [CanBeNull] Version2 version)
    {
      Type = type;
      Version = version;
    }

    public RuntimeType Type { get; }

    /// <summary>
    /// Null when the folder of the runtime does not name it.
    /// </summary>
    [CanBeNull] public Version2 Version { get; }

    public override bool Equals(object obj) => obj is RuntimeInfo other && other.Type == Type && Equals(other.Version, Version);

    public override int GetHashCode() => (int)Type;
  }

  public sealed class ProcessInfo
  {
    public ProcessInfo(int processId, [NotNull] string name, [NotNull] string executable, [NotNull] RuntimeInfo[] runtimes)
    {
      ProcessId = processId;
      Name = name;
      Executable = executable;
      Runtimes = runtimes;
    }

    public int ProcessId { get; }

    /// <summary>
    /// The name the system gives the process.
    /// </summary>
    [NotNull] public string Name { get; }

    /// <summary>
    /// The executable's full path; the name when the process is closed to us.
    /// </summary>
    [NotNull] public string Executable { get; }

    [NotNull] public string ExecutableName => Path.GetFileName(Executable);

    /// <summary>
    /// The .NET runtimes loaded in the process; empty when none is.
    /// </summary>
    [NotNull] public RuntimeInfo[] Runtimes { get; }
  }

  public sealed class InternetBrowserInfo
  {
    public InternetBrowserInfo([NotNull] string browser, [NotNull] string displayBrowser)
    {
      Browser = browser;
      DisplayBrowser = displayBrowser;
    }

    public string Browser { get; }
    public string DisplayBrowser { get; }
  }

  public sealed class IISExpressInfo
  {
    public IISExpressInfo([NotNull] string executable, [NotNull] Version2 toolVersion, JetArchitecture architecture)
    {
      Executable = executable;
      ToolVersion = toolVersion;
      Architecture = architecture;
    }

    public string Executable { get; }
    public Version2 ToolVersion { get; }
    public JetArchitecture Architecture { get; }
  }

  public sealed class WcfHostInfo
  {
    public WcfHostInfo([NotNull] string executable, [NotNull] Version2 runtimeVersion, [NotNull] Version2 vsVersion)
    {
      Executable = executable;
      RuntimeVersion = runtimeVersion;
      VsVersion = vsVersion;
    }

    public string Executable { get; }
    public Version2 RuntimeVersion { get; }
    public Version2 VsVersion { get; }
  }

  public sealed class PackageInfo
  {
    public PackageInfo([NotNull] string fullName, [NotNull] ApplicationInfo[] applications)
    {
      FullName = fullName;
      Applications = applications;
    }

    public string FullName { get; }
    public ApplicationInfo[] Applications { get; }

    public sealed class ApplicationInfo
    {
      public ApplicationInfo([CanBeNull] string displayName, [NotNull] string appUserModelId)
      {
        DisplayName = displayName;
        AppUserModelId = appUserModelId;
      }

      public string DisplayName { get; }
      public string AppUserModelId { get; }
    }
  }

  public interface IHost
  {
    /// <summary>
    /// The running processes; with onlyWithRuntime, only those with a .NET runtime loaded.
    /// </summary>
    [NotNull, ItemNotNull] IEnumerable<ProcessInfo> GetProcessesToAttach(bool onlyWithRuntime);

    [NotNull, ItemNotNull] IEnumerable<InternetBrowserInfo> GetInternetBrowsers();

    /// <summary>
    /// The Browser of the default one; null when there is none.
    /// </summary>
    [CanBeNull] string GetDefaultInternetBrowser();

    [NotNull, ItemNotNull] IEnumerable<IISExpressInfo> GetIISExpresses();
    [NotNull, ItemNotNull] IEnumerable<WcfHostInfo> GetWcfHosts();
    [NotNull, ItemNotNull] IEnumerable<PackageInfo> GetMetroPackages();
  }

  public static class HostUtil
  {
    /// <summary>
    /// Only the local machine is reached here; other host parameters fail with LauncherException.
    /// </summary>
    [NotNull]
    public static IHost CreateHost([NotNull] IHostParameters hostParameters, Lifetime lifetime, [NotNull] IHostManager hostManager)
    {
      if (hostManager == null)
        throw new ArgumentNullException(nameof(hostManager));
      if (!(hostParameters is LocalHostParameters))
        throw new LauncherException("This host reaches only the local machine.");
      return new LocalHost();
    }
  }

  /// <summary>
  /// The machine this program runs on. Browsers, IIS Express, WCF hosts and store apps are Windows
  /// programs; this system has none, so their lists are empty.
  /// </summary>
  internal sealed class LocalHost : IHost
  {
    public IEnumerable<ProcessInfo> GetProcessesToAttach(bool onlyWithRuntime)
    {
      var result = new List<ProcessInfo>();
      foreach (var process in Process.GetProcesses())
        using (process)
        {
          var info = TryDescribe(process);
          if (info != null && (!onlyWithRuntime || info.Runtimes.Length > 0))
            result.Add(info);
        }

      return result;
    }

    public IEnumerable<InternetBrowserInfo> GetInternetBrowsers() => Empty.Array<InternetBrowserInfo>();

    public string GetDefaultInternetBrowser() => null;

    public IEnumerable<IISExpressInfo> GetIISExpresses() => Empty.Array<IISExpressInfo>();

    public IEnumerable<WcfHostInfo> GetWcfHosts() => Empty.Array<WcfHostInfo>();

    public IEnumerable<PackageInfo> GetMetroPackages() => Empty.Array<PackageInfo>();

    /// <summary>
    /// Null when the process has exited meanwhile; a process of another user is listed by name,
    /// with no runtime, since its modules are closed to us.
    /// </summary>
    [CanBeNull]
    internal static ProcessInfo TryDescribe([NotNull] Process process)
    {
      try
      {
        var name = process.ProcessName;
        try
        {
          return new ProcessInfo(process.Id, name, process.MainModule?.FileName ?? name, FindRuntimes(process));
        }
        catch (Win32Exception)
        {
          return new ProcessInfo(process.Id, name, name, Empty.Array<RuntimeInfo>());
        }
      }
      catch (InvalidOperationException)
      {
        return null;
      }
    }

    /// <summary>
    /// Core CLR is libcoreclr.so or coreclr.dll, its version the name of the folder holding it (as
    /// .../Microsoft.NETCore.App/10.0.1/); .NET Framework is clr.dll, as in .../v4.0.30319/.
    /// </summary>
    [NotNull]
    internal static RuntimeInfo[] FindRuntimes([NotNull] Process process)
    {
      var runtimes = new List<RuntimeInfo>();
      foreach (ProcessModule module in process.Modules)
      {
        var file = module.FileName ?? "";
        var name = Path.GetFileName(file);
        var type = name == "libcoreclr.so" || name.Equals("coreclr.dll", StringComparison.OrdinalIgnoreCase) ? RuntimeType.CoreClr
          : name.Equals("clr.dll", StringComparison.OrdinalIgnoreCase) ? RuntimeType.Framework
          : RuntimeType.Unknown;
        if (type == RuntimeType.Unknown)
          continue;
        var folder = Path.GetFileName(Path.GetDirectoryName(file) ?? "").TrimStart('v');
        var runtime = new RuntimeInfo(type, folder.Length > 0 && char.IsDigit(folder[0]) ? Version2.Parse(folder) : null);
        if (!runtimes.Contains(runtime))
          runtimes.Add(runtime);
      }

      return runtimes.ToArray();
    }
  }
}
