/*
 * Wraps the deploy-release check: it builds an authorization request from the caller's group ids,
 * a project id and an environment id, and asks the set about DeploymentCreatePermission.
 */
namespace Octopus.Core.Model.Security
{
    /// <summary>
    /// Convenient helpers for determining the authorization status
    /// of a <see cref="PermissionSet"/>.
    /// </summary>
    public static class PermissionSetExtensions
    {
        public static AuthorizationResult CanDeployRelease(this PermissionSet permissions, string[] groups, string projectId, string environmentId)
        {
            // Both ids must be non-empty; the group array is passed through as given.
            Guard.ArgumentNotNullOrEmpty(projectId, "projectId");
            Guard.ArgumentNotNullOrEmpty(environmentId, "environmentId");

            return permissions.IsAuthorized<DeploymentCreatePermission>(new AuthorizationRequest(groups, projectId, environmentId));
        }

        public static AuthorizationResult CanDeployRelease(this PermissionSet permissions, string[] groups, Project project, DeploymentEnvironment environment)
        {
            return CanDeployRelease(permissions, groups, project.Id, environment.Id);
        }
    }
}
