/*
 * Describes the target process of the attach command: one positional argument that is either a pid
 * or a name, plus the name flags and the elevation switch. ProcessSpec decides between a pid spec
 * and the name spec each time it is read, and ApplyTo carries elevation into the launch
 * configuration. GetIdentity gives the wording messages use for each kind of spec.
 */
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// Which running process: the plain argument is a pid or a process name.
  /// </summary>
  public sealed class ProcessOptions
  {
    /// <summary>
    /// The argument as given, with the flags that apply when it is a name.
    /// </summary>
    [SubOptions] private readonly NameProcessSpecWithAllFlag myArgument;

    [SubOptions] public readonly ElevationOptions ElevationOptions;

    /// <summary>
    /// Leaves myArgument and ElevationOptions null.
    /// </summary>
    private ProcessOptions()
    {
    }

    private ProcessOptions([NotNull] NameProcessSpecWithAllFlag argument)
    {
      myArgument = argument;
      // Both factories go through here, so their ElevationOptions always has elevation off.
      ElevationOptions = new ElevationOptions();
    }

    [NotNull]
    public static ProcessOptions ByPid(int processId)
    {
      // The pid goes in as text with the name flags off; ProcessSpec parses with
      // NumberStyles.None, which accepts digits only, so "1234" comes back as a PidProcessSpec
      // while "-1" or " 12" stay name specs.
      return new ProcessOptions(new NameProcessSpecWithAllFlag(processId.ToString(CultureInfo.InvariantCulture), false, false));
    }

    [NotNull]
    public static ProcessOptions ByName([NotNull] string processName, bool withMaxMemory = false, bool isAll = false)
    {
      // withMaxMemory and isAll are stored as given, with no check between them.
      return new ProcessOptions(new NameProcessSpecWithAllFlag(processName, withMaxMemory, isAll));
    }

    /// <summary>
    /// A pid spec when the argument is a number, else the name spec.
    /// </summary>
    [NotNull]
    public ProcessSpec ProcessSpec =>
      int.TryParse(myArgument.ProcessName, NumberStyles.None, CultureInfo.InvariantCulture, out var processId)
        ? new PidProcessSpec(processId)
        : myArgument;

    public void ApplyTo([NotNull] ProfileConfiguration configuration)
    {
      // Elevation is requested only for a local host; other host parameters, or a run without the
      // switch, leave the configuration unchanged.
      if (ElevationOptions.IsElevateToAdmin && configuration.HostParameters is LocalHostParameters localHostParameters)
        localHostParameters.RequestedElevationLevel = RequestedElevationLevel.HighestAvailable;
    }
  }

  public abstract class ProcessSpec
  {
    /// <summary>
    /// How messages name the process: "with PID 1234" or "'my-app'".
    /// </summary>
    [NotNull]
    public abstract string GetIdentity();
  }

  public sealed class PidProcessSpec : ProcessSpec
  {
    public readonly int ProcessId;

    public PidProcessSpec(int processId)
    {
      ProcessId = processId;
    }

    /// <summary>
    /// Formats with the invariant culture, so 1234 always reads "with PID 1234".
    /// </summary>
    public override string GetIdentity() => "with PID " + ProcessId.ToString(CultureInfo.InvariantCulture);
  }

  public class NameProcessSpec : ProcessSpec
  {
    [Option(1, "<pid>|<name>", IsRequired = true, HelpText = "PID or name of the process")]
    public readonly string ProcessName;

    [WindowsOptionFilter]
    [BoolOption("with-max-memory", HelpText = "Of several processes with the name, take the one that consumes most memory")]
    public readonly bool WithMaxMemory;

    protected NameProcessSpec()
    {
    }

    /// <summary>
    /// Protected, so only derived specs such as NameProcessSpecWithAllFlag set the name this way.
    /// </summary>
    protected NameProcessSpec([NotNull] string processName, bool withMaxMemory)
    {
      ProcessName = processName;
      WithMaxMemory = withMaxMemory;
    }

    /// <summary>
    /// The name goes between single quotes as given, for example 'my-app'.
    /// </summary>
    public override string GetIdentity() => "'" + ProcessName + "'";
  }

  public sealed class NameProcessSpecWithAllFlag : NameProcessSpec
  {
    [BoolOption("all", HelpText = "Take all processes with the name")]
    public readonly bool IsAll;

    private NameProcessSpecWithAllFlag()
    {
    }

    public NameProcessSpecWithAllFlag([NotNull] string processName, bool withMaxMemory, bool isAll)
      : base(processName, withMaxMemory)
    {
      IsAll = isAll;
    }
  }

  public sealed class ElevationOptions
  {
    [WindowsOptionFilter]
    [BoolOption("elevate-to-admin", HelpText = "Attach to processes run by other users, as administrator")]
    public readonly bool IsElevateToAdmin;
  }
}
