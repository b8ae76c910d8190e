using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Model.Interface.Conversion.ClrDump;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Model.Interface.Conversion.ClrDump
{
  public interface IDebuggerLibsCollector
  {
    /// <summary>
    /// Packs the debugger libraries of every installed runtime into the zip file.
    /// </summary>
    void CollectAndPackDebuggerLibs([NotNull] FileSystemPath zipFile, [NotNull] IExecutionController executionController);
  }
}

namespace JetBrains.dotMemory.Model.Conversion.ClrDump
{
  /// <summary>
  /// Finds the runtimes installed beside the running one (&lt;dotnet&gt;/shared/&lt;framework&gt;/&lt;version&gt;)
  /// and packs their data-access (DAC) and debugging-interface (DBI) libraries as
  /// &lt;framework&gt;/&lt;version&gt;/&lt;file&gt;, which is what opening a process dump on another computer needs.
  /// </summary>
  public sealed class DebuggerLibsCollector : IDebuggerLibsCollector
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<DebuggerLibsCollector>();

    private static readonly string[] ourLibraries =
      {
        "mscordacwks.dll", "mscordaccore.dll", "mscordbi.dll",
        "libmscordaccore.so", "libmscordbi.so",
        "libmscordaccore.dylib", "libmscordbi.dylib"
      };

    public void CollectAndPackDebuggerLibs(FileSystemPath zipFile, IExecutionController executionController)
    {
      if (zipFile == null)
        throw new ArgumentNullException(nameof(zipFile));
      if (executionController == null)
        throw new ArgumentNullException(nameof(executionController));

      // The running runtime lives in <dotnet>/shared/<framework>/<version>.
      var sharedFolder = FileSystemPath.Parse(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory()).Directory.Directory;
      using (var zip = new ZipFile())
      {
        foreach (var framework in sharedFolder.GetChildDirectories())
        foreach (var version in framework.GetChildDirectories())
        foreach (var library in version.GetChildFiles().Where(x => ourLibraries.Contains(x.Name, StringComparer.OrdinalIgnoreCase)))
        {
          if (executionController.IsCancelled)
            throw new OperationCanceledException();
          ourLogger.Info("Packing {0}", library);
          zip.AddFile(library.FullPath, framework.Name + "/" + version.Name);
        }

        zipFile.Directory.CreateDirectory();
        zip.Save(zipFile.FullPath);
      }
    }
  }
}
