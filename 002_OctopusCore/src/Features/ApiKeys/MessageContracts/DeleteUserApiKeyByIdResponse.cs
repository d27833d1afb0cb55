/*
 * Empty response contract returned for a user API key deletion.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class DeleteUserApiKeyByIdResponse
    {
        public DeleteUserApiKeyByIdResponse()
        {
        }
    }
}
