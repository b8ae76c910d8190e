// Stand-in for the conversion of a raw snapshot into the analysed form: an engine this repository does not hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.Util;

namespace JetBrains.dotMemory.Model.Conversion.Profiler
{
  /// <summary>
  /// Reads the figures of the raw index file (`key=value` lines the profiler core writes), writes them
  /// as the target index file (JSON), and removes the raw files.
  /// </summary>
  public sealed class CoreSnapshotConverter : ISnapshotConverter
  {
    public void Convert(FileSystemPath rawSnapshotIndexFilePath, FileSystemPath targetIndexFilePath, IExecutionController executionController)
    {
      if (rawSnapshotIndexFilePath == null)
        throw new ArgumentNullException(nameof(rawSnapshotIndexFilePath));
      if (targetIndexFilePath == null)
        throw new ArgumentNullException(nameof(targetIndexFilePath));

      var figures = new Dictionary<string, string>();
      foreach (var line in rawSnapshotIndexFilePath.ReadAllText(Encoding.UTF8).Split('\n').Where(x => x.Contains('=')))
        figures[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).TrimEnd('\r');

      using (var stream = targetIndexFilePath.OpenFileForWriting())
        JsonSerializer.Serialize(stream, figures, new JsonSerializerOptions { WriteIndented = true });

      foreach (var file in rawSnapshotIndexFilePath.Directory.GetChildFiles(rawSnapshotIndexFilePath.Name + "*"))
        file.DeleteFile();
    }
  }
}
