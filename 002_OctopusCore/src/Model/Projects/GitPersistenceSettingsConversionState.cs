/*
 * Tracks one-way flags for moving a project into Git. Variables and runbooks can each be marked as
 * stored in Git, but nothing here sets them back to false.
 */
using Newtonsoft.Json;
using Octopus.Data.Model.Equatable;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class GitPersistenceSettingsConversionState
{
    public bool VariablesAreInGit { get; private set; }
    public bool RunbooksAreInGit { get; private set; }

    public void SetVariablesAreInGitToTrue()
    {
        VariablesAreInGit = true;
    }

    public void SetRunbooksAreInGitToTrue()
    {
        RunbooksAreInGit = true;
    }
}
