/*
 * Holds one grant per scope type for a single permission.
 * AuthorizationRequest.SupportsRestrictions checks each property against the matching scope of a
 * request and accepts the grant only when all four pass. Each property is either unrestricted or
 * restricted to specific documents.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;


namespace Octopus.Core.Security.Permissions
{
    public class RestrictedGrant
    {
        public RestrictedGrant(IGrantForSpecificScope<Project> grantForProjects,
            IGrantForSpecificScope<ProjectGroup> grantForProjectGroups,
            IGrantForSpecificScope<StaticDeploymentEnvironment> grantForEnvironments,
            IGrantForSpecificScope<Tenant> grantForTenants)
        {
            GrantForProjects = grantForProjects;
            GrantForProjectGroups = grantForProjectGroups;
            GrantForEnvironments = grantForEnvironments;
            GrantForTenants = grantForTenants;
        }

        public IGrantForSpecificScope<Project> GrantForProjects { get; }

        public IGrantForSpecificScope<ProjectGroup> GrantForProjectGroups { get; }

        public IGrantForSpecificScope<StaticDeploymentEnvironment> GrantForEnvironments { get; }

        public IGrantForSpecificScope<Tenant> GrantForTenants { get; }
    }
}
