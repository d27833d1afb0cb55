/*
 * Copies the same four user fields as the executions mapper, but into the core service bus user
 * DTO.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUserToUserDto
{
    public static UserDto Map(User user)
    {
        return new UserDto(
            user.Id.Value,
            user.Username,
            user.DisplayName,
            user.EmailAddress);
    }
}
