/*
 * Holds the console texts for the preparing and ready states and for the concurrent-GC attach
 * error. As constants, they are copied into calling code when it compiles.
 */
namespace JetBrains.dotMemory.Resources
{
  /// <summary>
  /// The texts the console commands print.
  /// </summary>
  public static class TextResources
  {
    public const string ProfilerVM_State_Preparing = "Preparing to profile any .NET process...";

    public const string ProfilerVM_State_Ready_AllProcesses = "Ready. Every .NET process started from now on will be profiled.";

    public const string ProfilingError_CannotAttachToConcurentGC =
      "Unable to attach to the process because it runs with concurrent garbage collection. " +
      "Turn concurrent GC off in the application's configuration, restart the application and try again.";
  }
}
