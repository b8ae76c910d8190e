// Replaces the platform's process helpers (ProcessUtil, CommandLineToolsRunnerHelpers, the assembly path extension).
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class ProcessUtil
  {
    [NotNull]
    public static Process GetProcessById(uint processId) => Process.GetProcessById(checked((int) processId));
  }

  public static class AssemblyPathEx
  {
    [NotNull]
    public static FileSystemPath GetPath([NotNull] this Assembly assembly) => FileSystemPath.TryParse(assembly.Location);
  }
}

namespace JetBrains.Util.Processes
{
  public static class CommandLineToolsRunnerHelpers
  {
    private const string RerunVariable = "DOTMEMORY_CLT_RERUN";

    /// <summary>
    /// On Windows on Arm64, a tool running as x64 under emulation runs itself again, through the
    /// host found first (an Arm64 one runs it natively), and gives that run's exit code. Elsewhere,
    /// and in the run started so, it returns false and does nothing.
    /// </summary>
    public static bool RerunCltUnderWindowsArm64([NotNull] FileSystemPath path, [NotNull] string[] args, out int exitCode)
    {
      exitCode = 0;
      if (!OperatingSystem.IsWindows() || RuntimeInformation.OSArchitecture != Architecture.Arm64 ||
          RuntimeInformation.ProcessArchitecture != Architecture.X64 || Environment.GetEnvironmentVariable(RerunVariable) != null)
        return false;

      var isLibrary = path.FullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
      var startInfo = new ProcessStartInfo(isLibrary ? "dotnet" : path.FullPath) { UseShellExecute = false };
      if (isLibrary)
        startInfo.ArgumentList.Add(path.FullPath);
      foreach (var arg in args)
        startInfo.ArgumentList.Add(arg);
      startInfo.Environment[RerunVariable] = "1";
      using (var process = Process.Start(startInfo))
      {
        process.WaitForExit();
        exitCode = process.ExitCode;
      }

      return true;
    }
  }
}
