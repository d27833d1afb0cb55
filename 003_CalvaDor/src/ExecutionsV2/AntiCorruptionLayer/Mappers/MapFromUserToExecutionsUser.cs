/*
 * Builds an `ExecutionsUser` from a core user, unwrapping the typed `Id` to its `Value`.
 */
using Octopus.Core.Model.Users;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUserToExecutionsUser
{
    public static ExecutionsUser Map(User user)
    {
        return ExecutionsUser.Create(user.Id.Value, user.Username, user.DisplayName, user.EmailAddress);
    }
}
