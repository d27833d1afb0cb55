using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Data.Model.User;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Security
{
    /// <summary>
    /// Each method returns null when the user or team is not found, so every caller must check for
    /// null.
    /// </summary>
    public interface IOctopusPrincipalLoader
    {
        /// <summary>
        /// Retrieves the CalvaDor "Principal" for the provided user. The principal includes information about the
        /// User's permissions. This can be an expensive operation, as it will load user roles and team memberships.
        /// </summary>
        /// <param name="userId">The user to load details in a principal for</param>
        /// <returns>A principal representing the user, or null if the user could not be found.</returns>
        Task<OctopusPrincipal> GetPrincipalForUser(UserId userId, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves the CalvaDor "Principal" for the provided user. The principal includes information about the
        /// User's permissions. This can be an expensive operation, as it will load user roles and team memberships.
        /// </summary>
        /// <param name="user">The user to load details in a principal for</param>
        /// <returns>A principal representing the user, or null if the user could not be found.</returns>
        Task<OctopusPrincipal> GetPrincipalForUser(IUser user, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken);
        /// <summary>
        /// Retrieves the CalvaDor "Principal" for the team. The principal includes information about the
        /// team's permissions. This can be an expensive operation, as it will load user roles and team memberships.
        /// </summary>
        /// <param name="teamId">The id of the team to load details in a principal for</param>
        /// <returns>A principal representing the team, or null if the team could not be found.</returns>
        Task<OctopusPrincipal> GetPrincipalForTeam(string teamId, AuthenticationSourceDescriptor authenticationSourceDescriptor, CancellationToken cancellationToken);
    }
}
