/*
 * Copies a core user's id value, username, display name and email address into the executions user
 * DTO.
 */
using Octopus.Core.Model.Users;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUserToExecutionsUserDto
{
    public static ExecutionsUserDto Map(User user)
    {
        return new ExecutionsUserDto(
            user.Id.Value,
            user.Username,
            user.DisplayName,
            user.EmailAddress);
    }
}
