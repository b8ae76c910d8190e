// Replaces the platform's environment facts (TempUtil, TeamCityDetector).
using System;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class TempUtil
  {
    /// <summary>
    /// The system's temporary folder.
    /// </summary>
    [NotNull]
    public static FileSystemPath TempPath => FileSystemPath.Parse(Path.GetTempPath());
  }
}

namespace JetBrains.Util.TeamCity
{
  public static class TeamCityDetector
  {
    /// <summary>
    /// The build server sets TEAMCITY_VERSION in the environment of what it runs.
    /// </summary>
    public static bool IsUnderTeamCity() => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEAMCITY_VERSION"));
  }
}
