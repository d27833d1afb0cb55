/*
 * Checks that a set of user ids exists in a space and raises one domain error naming each missing
 * id. The ids are made distinct, each is tagged with the caller's property name, and the results
 * are passed to the existence checker; any returned messages are joined into the exception text.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Teams;

public static class ChangeMembersQueries
{
    public static void EnsureUsersExist(IIdExistenceChecker existenceChecker, IReadOnlyCollection<UserId> userIds, string propertyName, SpaceId spaceId)
    {
        // Distinct means a repeated id is sent to the checker only once.
        var idsNamed = userIds
            .Distinct()
            .Select(id => new NamedId { PropertyName = propertyName, Id = id.Value })
            .ToList();

        // Example: id u1 under property Members is described as 'u1' provided for Members.
        var errors = existenceChecker.GetMissingIdErrors(spaceId, idsNamed, namedId => $"'{namedId.Id}' provided for {namedId.PropertyName}");
        if (errors.Length > 0)
            throw new DomainException("One or more referenced users do not exist: " + string.Join(", ", errors));
    }
}
