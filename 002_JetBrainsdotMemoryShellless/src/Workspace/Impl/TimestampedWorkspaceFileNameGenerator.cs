/*
 * Names workspace files as the sanitized workspace name, a local-time timestamp with milliseconds,
 * and .dmw, and provides wildcards that match such names.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Interface.Workspace;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  public sealed class TimestampedWorkspaceFileNameGenerator : IWorkspaceFileNameGenerator
  {
    /// <summary>
    /// There is one ? per character of the yyyy-MM-ddTHH-mm-ss.fff text that Generate writes, so
    /// the wildcard matches only names made by this class.
    /// </summary>
    private const string TimestampWildcardSuffix = ".????-??-??T??-??-??.???.dmw";
    private const string AnyTimestampedWildcard = "*" + TimestampWildcardSuffix;

    [NotNull]
    public string AnyWorkspaceWildcard
    {
      get { return AnyTimestampedWildcard; }
    }

    [NotNull]
    public string GetWorkspaceWildcard([NotNull] string workspaceName)
    {
      if (workspaceName == null)
        throw new ArgumentNullException("workspaceName");
      return ValidFilenameHelper.BuildValidFileName(workspaceName) + TimestampWildcardSuffix;
    }

    [NotNull]
    public string Generate([NotNull] string workspaceName)
    {
      // A null workspaceName is not checked here, unlike GetWorkspaceWildcard.
      return string.Format("{0}.{1:yyyy-MM-ddTHH-mm-ss.fff}{2}", ValidFilenameHelper.BuildValidFileName(workspaceName), DateTime.Now, ".dmw");
    }
  }
}
