/*
 * Declares the console commands that start processes under profiling or attach to a running one,
 * each as a class of option fields described by attributes. Every command's ApplyTo calls its base
 * first, so the temp folder and control settings land in the configuration before the command sets
 * configuration.Argument to its launch kind, with child-process options last. StartAnyOptions
 * gathers the control, workspace and service-message options the start commands share;
 * AttachOptions has the same three plus process selection but derives straight from
 * CommandOptions. Child-process filtering has a current form and a deprecated mask form, applied
 * deprecated first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// What every command that profiles processes from their start has: control, workspace, service messages.
  /// </summary>
  public abstract class StartAnyOptions : CommandOptions, ISupportWorkspaceOptions, ISupportServiceMessagingOptions
  {
    /// <summary>
    /// Of type ControlWithAllocOptions, so every start command accepts collect-alloc, unlike
    /// attach, whose ControlOptions lacks it.
    /// </summary>
    [SubOptions] public readonly ControlWithAllocOptions ControlOptions;

    [SubOptions] public readonly WorkspaceOptions WorkspaceOptions;

    [SubOptions] public readonly ServiceMessagingOptions ServiceMessagingOptions;

    protected StartAnyOptions()
    {
    }

    /// <summary>
    /// Only the control options are checked for null; workspace options may be null.
    /// </summary>
    protected StartAnyOptions([NotNull] ControlWithAllocOptions controlOptions, [CanBeNull] WorkspaceOptions workspaceOptions)
    {
      ControlOptions = controlOptions ?? throw new ArgumentNullException(nameof(controlOptions));
      WorkspaceOptions = workspaceOptions;
    }

    /// <summary>
    /// These getters satisfy ISupportWorkspaceOptions and ISupportServiceMessagingOptions by
    /// handing out the fields as they are, null included.
    /// </summary>
    public FileSystemPath GetTempDir() => TempDir;

    public WorkspaceOptions GetWorkspaceOptions() => WorkspaceOptions;

    public ServiceMessagingOptions GetMessagingOptions() => ServiceMessagingOptions;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // Runs after the temp folder is set; the derived command then sets the launch argument.
      ControlOptions.ApplyTo(configuration);
    }
  }

  [CommandDefinition(CommandName, HelpText = "Start an application under profiling")]
  public sealed class StartStandaloneOptions : StartAnyOptions
  {
    public const string CommandName = "start";

    [FileOption(1, "<executable>", IsRequired = true, HelpText = "The application to start")]
    public readonly FileSystemPath Application;

    [Option(2, "<arguments>...", TakesRest = true, HelpText = "Its arguments (after -- when one starts with -)")]
    public readonly string Arguments;

    [FileOption("working-directory", HelpText = "Its working folder (the current one by default)")]
    public readonly FileSystemPath WorkingDirectory;

    [SubOptions] public readonly ProfileChildOptions ProfileChild;

    [SubOptions] public readonly DeprecatedProfileChildOptions DeprecatedProfileChild;

    private StartStandaloneOptions()
    {
    }

    /// <summary>
    /// Builds a start command without parsing a command line: the application string becomes a
    /// path, the children switch is stored with an empty filter, and the deprecated mask is left
    /// null so it changes nothing.
    /// </summary>
    public StartStandaloneOptions([NotNull] ControlWithAllocOptions controlOptions, [NotNull] string application, [CanBeNull] string arguments,
      bool isProfileChildren, [CanBeNull] FileSystemPath workingDirectory, [CanBeNull] WorkspaceOptions workspaceOptions)
      : base(controlOptions, workspaceOptions)
    {
      Application = FileSystemPath.Parse(application);
      Arguments = arguments;
      WorkingDirectory = workingDirectory;
      ProfileChild = new ProfileChildOptions(isProfileChildren);
      DeprecatedProfileChild = new DeprecatedProfileChildOptions();
    }

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // A null WorkingDirectory leaves the argument's folder null.
      configuration.Argument = new StandaloneArgument
      {
        Executable = Application.FullPath,
        Arguments = Arguments,
        WorkingDirectory = WorkingDirectory?.FullPath
      };
      // The deprecated mask goes first so the current-style options, when any is given, overwrite
      // ProfileChildProcesses and IncludeProcessMasks: "--mask a.exe --exclude-mask b.exe" ends
      // with children profiled only if --profile-children is also given, and with null include
      // masks.
      DeprecatedProfileChild.ApplyTo(configuration);
      ProfileChild.ApplyTo(configuration);
    }
  }

  [CommandDefinition(CommandName, HelpText = "Start a .NET application (dotnet <app.dll>) under profiling")]
  public sealed class StartNetCoreOptions : StartAnyOptions
  {
    public const string CommandName = "start-net-core";

    [FileOption(1, "<app.dll>", IsRequired = true, HelpText = "The application to start with dotnet")]
    public readonly FileSystemPath Application;

    [Option(2, "<arguments>...", TakesRest = true, HelpText = "Its arguments (after -- when one starts with -)")]
    public readonly string Arguments;

    [FileOption("working-directory", HelpText = "Its working folder (the current one by default)")]
    public readonly FileSystemPath WorkingDirectory;

    [SubOptions] public readonly ProfileChildOptions ProfileChild;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // The same fields as the standalone command but in a NetCoreArgument; this command has no
      // deprecated mask.
      configuration.Argument = new NetCoreArgument
      {
        Application = Application.FullPath,
        Arguments = Arguments,
        WorkingDirectory = WorkingDirectory?.FullPath
      };
      ProfileChild.ApplyTo(configuration);
    }
  }

  [CommandDefinition(CommandName, HelpText = "Profile every .NET process that starts after this command")]
  public sealed class AnyNetProcessOptions : StartAnyOptions
  {
    public const string CommandName = "profile-new-processes";

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // The argument carries no application, folder or arguments.
      configuration.Argument = new AnyNetProcessArgument();
    }
  }

  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Start the IIS web server (W3SVC) under profiling")]
  public sealed class StartIisOptions : StartAnyOptions
  {
    public const string CommandName = "start-iis";

    [SubOptions] public readonly BrowserOptions BrowserOptions;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      configuration.Argument = new IISArgument();
    }
  }

  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Start a web application in IIS Express under profiling")]
  public sealed class StartIisExpressOptions : StartAnyOptions
  {
    public const string CommandName = "start-iis-express";

    public abstract class AbstractWebAppSpec
    {
    }

    public sealed class ConfigWebAppSpec : AbstractWebAppSpec
    {
      [FileOption("config", HelpText = "The IIS Express configuration file")]
      public readonly FileSystemPath ConfigFile;

      [Option("site", "<site-name>", HelpText = "The site of the configuration file to start")]
      public readonly string Site;
    }

    public sealed class PathWebAppSpec : AbstractWebAppSpec
    {
      [FileOption("app-folder", HelpText = "The folder of the web application (instead of --config and --site)")]
      public readonly FileSystemPath AppFolder;
    }

    [FileOption("server", HelpText = "The IIS Express executable (see list-iis-express)")]
    public readonly FileSystemPath Server;

    [SubOptions] private readonly ConfigWebAppSpec myConfig;

    [SubOptions] private readonly PathWebAppSpec myPath;

    [SubOptions] public readonly BrowserOptions BrowserOptions;

    /// <summary>
    /// The configuration file and site when a file is given, else the app folder; null when neither.
    /// </summary>
    [CanBeNull]
    public AbstractWebAppSpec WebAppSpec => !myConfig.ConfigFile.IsNullOrEmpty() ? myConfig : !myPath.AppFolder.IsNullOrEmpty() ? myPath : null;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // All three fields are passed whichever one WebAppSpec would pick, each null when its option
      // is absent.
      configuration.Argument = new IISExpressArgument
      {
        ConfigFile = myConfig.ConfigFile?.FullPath,
        Site = myConfig.Site,
        AppFolder = myPath.AppFolder?.FullPath
      };
    }
  }

  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Start a system service under profiling")]
  public sealed class StartWindowsServiceOptions : StartAnyOptions
  {
    public const string CommandName = "start-windows-service";

    [Option(1, "<service-name>", IsRequired = true, HelpText = "The service to start")]
    public readonly string ServiceName;

    [Option(2, "<arguments>...", TakesRest = true, HelpText = "Its arguments")]
    public readonly string Arguments;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // ServiceName and Arguments pass through unchanged.
      configuration.Argument = new WindowsServiceArgument { ServiceName = ServiceName, Arguments = Arguments };
    }
  }

  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Start a WCF service library in a WCF host under profiling")]
  public sealed class StartWcfServiceOptions : StartAnyOptions
  {
    public const string CommandName = "start-wcf-service";

    /// <summary>
    /// Library and ConfigFile are not readonly because AutoFixArgumentsOrder swaps them.
    /// </summary>
    [FileOption(1, "<library.dll>", IsRequired = true, HelpText = "The service library")]
    public FileSystemPath Library;

    [FileOption(2, "<app.config>", HelpText = "Its configuration file")]
    public FileSystemPath ConfigFile;

    [FileOption("host", HelpText = "The WCF host executable (see list-wcf-host)")]
    public readonly FileSystemPath Host;

    [FileOption("client", HelpText = "A client to start when the service runs")]
    public readonly FileSystemPath Client;

    [Option("client-arguments", "<arguments>", HelpText = "The client's arguments")]
    public readonly string ClientArguments;

    /// <summary>
    /// The library and its configuration file may be given in either order: a ".config" file
    /// first swaps them.
    /// </summary>
    public void AutoFixArgumentsOrder()
    {
      // Only Library's extension is checked, ignoring case, and only when a second file was given:
      // "app.config service.dll" ends with Library = service.dll and ConfigFile = app.config,
      // while a lone ".config" file stays as Library.
      if (ConfigFile != null && string.Equals(Library.ExtensionWithDot, ".config", StringComparison.OrdinalIgnoreCase))
        (Library, ConfigFile) = (ConfigFile, Library);
    }

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      // Library must be set here; ConfigFile and Client may be null.
      configuration.Argument = new WcfHostArgument
      {
        Library = Library.FullPath,
        ConfigFile = ConfigFile?.FullPath,
        Client = Client?.FullPath,
        ClientArguments = ClientArguments
      };
    }
  }

  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Start a store (WinRT) application under profiling")]
  public sealed class StartWinRtOptions : StartAnyOptions
  {
    public const string CommandName = "start-winrt";

    [Option(1, "<application>", IsRequired = true, HelpText = "The application's name (see list-winrt)")]
    public readonly string Application;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      configuration.Argument = new MetroArgument();
    }
  }

  [CommandDefinition(CommandName, HelpText = "Attach to a running .NET process and take snapshots")]
  public sealed class AttachOptions : CommandOptions, ISupportWorkspaceOptions, ISupportServiceMessagingOptions
  {
    public const string CommandName = "attach";

    [SubOptions] public readonly ProcessOptions ProcessOptions;

    /// <summary>
    /// Plain ControlOptions, so attach has no collect-alloc switch.
    /// </summary>
    [SubOptions] public readonly ControlOptions ControlOptions;

    [SubOptions] public readonly WorkspaceOptions WorkspaceOptions;

    [SubOptions] public readonly ServiceMessagingOptions ServiceMessagingOptions;

    public FileSystemPath GetTempDir() => TempDir;

    public WorkspaceOptions GetWorkspaceOptions() => WorkspaceOptions;

    public ServiceMessagingOptions GetMessagingOptions() => ServiceMessagingOptions;

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      // Temp folder, then elevation, then control kind; each writes a different setting, so their
      // order does not change the result.
      base.ApplyTo(configuration);
      ProcessOptions.ApplyTo(configuration);
      ControlOptions.ApplyTo(configuration);
    }
  }

  public sealed class BrowserOptions
  {
    [Option("url", HelpText = "Open this address in a browser when the server runs")]
    public readonly string Url;

    [Option("browser", "<name>", HelpText = "The browser to open (any unique part of its name; the default one otherwise)")]
    public readonly string Browser;
  }

  public sealed class ProfileChildOptions
  {
    [BoolOption("profile-children", HelpText = "Profile the child processes too")]
    public readonly bool IsProfileChildren;

    /// <summary>
    /// Either mask list being non-empty is enough to make IsSince192Style true.
    /// </summary>
    [SubOptions] public readonly FilterOptions Filter;

    private ProfileChildOptions()
    {
    }

    public ProfileChildOptions(bool isProfileChildren)
    {
      IsProfileChildren = isProfileChildren;
      // A fresh FilterOptions has both mask lists null, so IsSince192Style then depends on the
      // switch alone.
      Filter = new FilterOptions();
    }

    /// <summary>
    /// The newer style (children switch, include and exclude masks) is in use.
    /// </summary>
    public bool IsSince192Style => IsProfileChildren || !CollectionUtil.IsNullOrEmpty(Filter.IncludeMask) || !CollectionUtil.IsNullOrEmpty(Filter.ExcludeMask);

    public void ApplyTo([NotNull] ProfileConfiguration configuration)
    {
      // Returns without touching the host options when no current-style option is given, which
      // keeps whatever the deprecated mask set.
      if (!IsSince192Style)
        return;
      configuration.HostOptions.ProfileChildProcesses = IsProfileChildren;
      // ToArray copies each list into a new array; an absent list gives null.
      configuration.HostOptions.IncludeProcessMasks = Filter.IncludeMask?.ToArray();
      configuration.HostOptions.ExcludeProcessMasks = Filter.ExcludeMask?.ToArray();
    }
  }

  public sealed class FilterOptions
  {
    [Option("include-mask", "<mask>", HelpText = "Profile only processes whose executable fits this mask (may repeat)")]
    public readonly IReadOnlyList<string> IncludeMask;

    [Option("exclude-mask", "<mask>", HelpText = "Do not profile processes whose executable fits this mask (may repeat)")]
    public readonly IReadOnlyList<string> ExcludeMask;
  }

  /// <summary>
  /// StartStandaloneOptions applies this before ProfileChildOptions, which overwrites it when any
  /// current-style option is given.
  /// </summary>
  public sealed class DeprecatedProfileChildOptions
  {
    /// <summary>
    /// Null when not given.
    /// </summary>
    [Option("mask", "<mask>", HelpText = "Deprecated: profile the child processes whose executable fits this mask\n" +
                                         "(use --profile-children with --include-mask)")]
    public readonly IReadOnlyList<string> Mask;

    public void ApplyTo([NotNull] ProfileConfiguration configuration)
    {
      // A null or empty mask changes nothing; otherwise child profiling is switched on and the
      // masks become the include list, with the exclude masks left alone.
      if (CollectionUtil.IsNullOrEmpty(Mask))
        return;
      configuration.HostOptions.ProfileChildProcesses = true;
      configuration.HostOptions.IncludeProcessMasks = Mask.ToArray();
    }
  }
}
