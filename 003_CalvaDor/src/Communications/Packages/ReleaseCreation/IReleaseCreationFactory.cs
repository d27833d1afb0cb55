/*
 * Creates a release for a project through a supplied query executor. The acting principal is
 * optional and defaults to null.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Communications.Packages.ReleaseCreation
{
    public interface IReleaseCreationFactory
    {
        void CreateRelease(IOctopusQueryExecutor queryExecutor, Project project, Release release, IOctopusPrincipalInternal octopusPrincipal = null);
    }
}
