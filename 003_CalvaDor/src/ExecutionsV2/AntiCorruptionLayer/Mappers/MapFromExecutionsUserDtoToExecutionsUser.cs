/*
 * Turns a user DTO into an ExecutionsUser through its Create factory, passing id, username,
 * display name and email address in that order.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsUserDtoToExecutionsUser
    {
        public static ExecutionsUser Map(ExecutionsUserDto user)
        {
            return ExecutionsUser.Create(
                user.Id,
                user.Username,
                user.DisplayName,
                user.EmailAddress
            );
        }
    }
}
