/*
 * Read-only view of the current principal: user id, username, and how its identity was
 * established.
 */
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Data.Model.User;

namespace Octopus.Core.Security
{
    public interface IOctopusPrincipalProvider
    {
        UserId UserId { get; }
        string Username { get; }
        string IdentityEstablishedWith { get; }
    }
}
