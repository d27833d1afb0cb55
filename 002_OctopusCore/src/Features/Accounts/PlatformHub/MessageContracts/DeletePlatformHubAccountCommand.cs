/*
 * Message contracts for deleting a Platform Hub account by id. The response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

[MessageContract]
public class DeletePlatformHubAccountCommand : ICommand<DeletePlatformHubAccountCommand, DeletePlatformHubAccountResponse>, ISystemScoped
{
    public DeletePlatformHubAccountCommand(AccountId id)
    {
        Id = id;
    }
    
    protected DeletePlatformHubAccountCommand() { }
    
    [Required]
    public AccountId Id { get; set; }
}

/// <summary>
/// Has no members; it only signals that the deletion finished.
/// </summary>
[MessageContract]
public class DeletePlatformHubAccountResponse
{
    
}
