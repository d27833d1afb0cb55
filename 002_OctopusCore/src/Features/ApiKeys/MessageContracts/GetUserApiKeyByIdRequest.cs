/*
 * Request contract for a single API key of a user, answered with ApiKeyResource; the handler
 * throws when the key's owner is not UserId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class GetUserApiKeyByIdRequest : IRequest<GetUserApiKeyByIdRequest, ApiKeyResource>, ISystemScoped
    {
        /// <summary>
        /// Arguments go user first, then key, which is the reverse of the
        /// DeleteUserApiKeyByIdCommand constructor.
        /// </summary>
        public GetUserApiKeyByIdRequest(UserId userId, ApiKeyId id)
        {
            UserId = userId;
            Id = id;
        }

        protected GetUserApiKeyByIdRequest()
        {
        }

        [Required]
        public UserId UserId { get; set; }

        [Required]
        public ApiKeyId Id { get; set; }
    }
}
