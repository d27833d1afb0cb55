/*
 * Creates a release for a project within a transaction using a package feed factory, returning a
 * bool result.
 */
using Nevermore;
using Octopus.Core.Packages;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public interface IReleaseCreationFactory
    {
        bool CreateRelease(IRelationalTransaction transaction, IPackageFeedFactory packageRepositoryFactory, Project project, Release release);
    }
}
