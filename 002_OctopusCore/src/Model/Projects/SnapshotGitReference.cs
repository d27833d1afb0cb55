/*
 * Extends a Git reference with a separate commit for variables, and deep-clones by copying the two
 * inherited fields and that commit into a new instance.
 */
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public class SnapshotGitReference : GitReference, IDeepCloneable<SnapshotGitReference>
    {
        public string VariablesGitCommit { get; set; }

        public SnapshotGitReference DeepClone()
        {
            return new SnapshotGitReference
            {
                GitCommit = GitCommit,
                GitRef = GitRef,
                VariablesGitCommit = VariablesGitCommit
            };
        }
    }
}
