/*
 * Lists installed Windows Runtime applications, keyed by a name that is unique within the result.
 * GetAvailableApplications creates a local profiler host for the span of a transient lifetime and
 * asks it for packages. It keys each application by its display name, or by
 * "appUserModelId@packageFullName" when the display name is blank. When two applications share a
 * display name, both are re-keyed by their unique names and keep the shared display name.
 * ApplicationId equality and hashing use only UniqueName.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Profiler;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class WinRtSupport
  {
    private readonly IHostManager myHostManager;

    public WinRtSupport([NotNull] IHostManager hostManager)
    {
      if (hostManager == null) throw new ArgumentNullException(nameof(hostManager));
      myHostManager = hostManager;
    }

    public struct ApplicationId
    {
      public readonly string UniqueName;
      public readonly string DisplayName;
      public readonly string AppUserModelId;
      public readonly string PackageId;

      public ApplicationId(string uniqueName, string displayName, string appUserModelId, string packageId)
      {
        UniqueName = uniqueName;
        AppUserModelId = appUserModelId;
        PackageId = packageId;
        DisplayName = displayName;
      }

      /// <summary>
      /// Only UniqueName takes part in equality; two ids with different display names or packages
      /// but the same unique name are equal.
      /// </summary>
      public bool Equals(ApplicationId other)
      {
        return string.Equals(UniqueName, other.UniqueName);
      }

      public override bool Equals(object obj)
      {
        if (obj is ApplicationId)
        {
          var other = (ApplicationId) obj;
          return Equals(other);
        }

        return false;
      }

      public override int GetHashCode()
      {
        return UniqueName.GetHashCode();
      }
    }

    public IDictionary<string, ApplicationId> GetAvailableApplications()
    {
      var namedPackages = new Dictionary<string, ApplicationId>();
      // The host exists only inside this block; the package list is fully enumerated before the
      // lifetime ends.
      using (var lt = new TransientLifetime("GetAvailableApplications"))
      {
        var profilerHost = HostUtil.CreateHost(new LocalHostParameters(), lt, myHostManager);
        var packages = profilerHost.GetMetroPackages();
        foreach (var packageInfo in packages)
        {
          var applications = packageInfo.Applications;
          foreach (var application in applications)
          {
            var name = GetDisplayName(packageInfo, application);
            // A display name collision: if "Mail" is already stored, that entry moves to its
            // unique key, for example "id1@pkg1", and the new one is added as "id2@pkg2", with
            // both keeping DisplayName "Mail".
            if (namedPackages.TryGetValue(name, out var lastId))
            {
              string uniqueName;

              {
                uniqueName = GetUniqueName(lastId.AppUserModelId, lastId.PackageId);
                // Removing the old key frees the plain display name again. A third application
                // with the same display name finds no entry and is stored under the plain name.
                namedPackages.Remove(lastId.UniqueName);
                namedPackages.Add(uniqueName, new ApplicationId(uniqueName, name, lastId.AppUserModelId, lastId.PackageId));
              }

              {
                uniqueName = GetUniqueName(application.AppUserModelId, packageInfo.FullName);
                // Dictionary.Add throws ArgumentException if this unique name is already a key.
                namedPackages.Add(uniqueName, new ApplicationId(uniqueName, name, application.AppUserModelId, packageInfo.FullName));
              }
            }
            else
            {
              namedPackages.Add(name, new ApplicationId(name, name, application.AppUserModelId, packageInfo.FullName));
            }
          }
        }
      }

      return namedPackages;
    }

    private static string GetDisplayName(PackageInfo packageInfo, PackageInfo.ApplicationInfo appInfo)
    {
      if (!StringUtil.IsNullOrWhitespace(appInfo.DisplayName))
        return appInfo.DisplayName;

      // Used when the display name is null, empty or whitespace, so every application still gets a
      // non-blank key.
      return GetUniqueName(appInfo.AppUserModelId, packageInfo.FullName);
    }

    private static string GetUniqueName(string appUserModelId, string packageId)
    {
      return $"{appUserModelId}@{packageId}";
    }
  }
}
