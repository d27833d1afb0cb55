using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// This represents a root principal that can be switched to either spaceless or spaced principal.
    /// </summary>
    public interface IRootPrincipal
    {
        /// <summary>
        /// The principal's id.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Returns an authorization result rather than a bool.
        /// </summary>
        AuthorizationResult IsSystemRunner();
        /// <summary>
        /// When this method is invoked, we will still continue to apply the impersonated principal's teams for permissions checking.
        /// However, the impersonated principal will be returned with all permissions even if the principal is not a system runner.
        /// The things this is used for currently are:
        /// - Checking that a client is allowed to impersonate a user
        /// - Define if pre-auth checks are allowed
        /// 
        /// You should very carefully consider using this method.
        /// Because the impersonated principal will have all permissions, there is a risk that this could be used
        /// to leak data across spaces that shouldn't be available to the impersonated principal.
        ///
        /// Note that routes that are not attached to a space may/should be attached to the current principal, not the impersonated principal.
        /// This will mean that effectively the permissions that will apply will be restricted to the impersonated principal's permissions.
        /// If they are not an admin in a space then they won't have all permissions.
        /// 
        /// In general prefer to use the impersonated principal's permissions where possible.
        /// </summary>
        bool IsImpersonatedUserWithAllPermissions();
    }
}
