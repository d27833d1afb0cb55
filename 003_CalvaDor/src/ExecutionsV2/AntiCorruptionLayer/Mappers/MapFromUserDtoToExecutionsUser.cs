/*
 * Builds an `ExecutionsUser` from a user DTO through `ExecutionsUser.Create`. The DTO's `Id` is
 * passed as-is.
 */
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUserDtoToExecutionsUser
{
    public static ExecutionsUser Map(UserDto user)
    {
        return ExecutionsUser.Create(user.Id, user.Username, user.DisplayName, user.EmailAddress);
    }
}
