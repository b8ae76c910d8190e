using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.ConsoleRunner.TextualConfiguration
{
  /// <summary>
  /// Shows a file in the system's file manager.
  /// </summary>
  public static class WindowsExplorer
  {
    /// <summary>
    /// Windows' explorer selects the item; elsewhere the folder that holds it is opened.
    /// </summary>
    public static void SelectItem([NotNull] FileSystemPath item)
    {
      var startInfo = PlatformUtil.IsRunningUnderWindows
        ? new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + item.FullPath } }
        : new ProcessStartInfo(PlatformUtil.RuntimePlatform == HabitatDetector.JetPlatform.MacOsX ? "open" : "xdg-open") { ArgumentList = { item.Directory.FullPath } };
      using (Process.Start(startInfo))
      {
      }
    }
  }
}
