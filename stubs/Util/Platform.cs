// Replaces the platform's environment detection (JetBrains.Util.PlatformUtil, JetBrains.HabitatDetector.JetPlatform).
using System;
using System.Runtime.InteropServices;
using JetBrains.HabitatDetector;

namespace JetBrains.HabitatDetector
{
  public enum JetPlatform
  {
    Unknown,
    Windows,
    Linux,
    MacOsX
  }
}

namespace JetBrains.Util
{
  public static class PlatformUtil
  {
    public static bool IsRunningUnderWindows => OperatingSystem.IsWindows();

    public static bool IsRunningOnCore => !RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.Ordinal);

    public static JetPlatform RuntimePlatform =>
      OperatingSystem.IsWindows() ? JetPlatform.Windows
      : OperatingSystem.IsLinux() ? JetPlatform.Linux
      : OperatingSystem.IsMacOS() ? JetPlatform.MacOsX
      : JetPlatform.Unknown;
  }
}
