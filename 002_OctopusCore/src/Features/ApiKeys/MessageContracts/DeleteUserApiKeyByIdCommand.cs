/*
 * Command contract to delete one API key, identified by its id together with the user it should
 * belong to, and answered with an empty DeleteUserApiKeyByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class DeleteUserApiKeyByIdCommand : ICommand<DeleteUserApiKeyByIdCommand, DeleteUserApiKeyByIdResponse>, ISystemScoped
    {
        public DeleteUserApiKeyByIdCommand(ApiKeyId id, UserId userId)
        {
            Id = id;
            UserId = userId;
        }

        protected DeleteUserApiKeyByIdCommand()
        {
        }

        [Required]
        public ApiKeyId Id { get; set; }

        [Required]
        public UserId UserId { get; set; }
    }
}
