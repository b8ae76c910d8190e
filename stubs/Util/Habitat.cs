// Replaces the platform's build-server detection (TeamCityDetector).
using System;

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
