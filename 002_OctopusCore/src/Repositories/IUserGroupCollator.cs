/*
 * Collates groups for a new user asynchronously and returns a flag. It also updates external
 * security groups synchronously when required.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Repositories;

public interface IUserGroupCollator
{
    Task<bool> CollateForNewUser(User user, CancellationToken cancellationToken);
    void UpdateExternalSecurityGroupsIfRequired(User user, CancellationToken cancellationToken);
}
