/*
 * Lists recoverable workspace files, by default keeping already loaded ones and validating
 * workspaces. A listed recovery file can then be recovered, which returns a path, or deleted.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.Model.Interface.Workspace
{
    /// <summary>
    /// <para>Workspace recovery support.</para>
    /// </summary>
    public interface ISupportWorkspaceRecovery
    {
        [NotNull, ItemNotNull] IReadOnlyList<FileSystemPath> GetRecoverables(bool excludeAlreadyLoaded = false, bool validateWorkspaces = true);
        [NotNull] FileSystemPath Recover([NotNull] FileSystemPath recoveryFile);
        void Delete([NotNull] FileSystemPath recoveryFile);
    }
}
