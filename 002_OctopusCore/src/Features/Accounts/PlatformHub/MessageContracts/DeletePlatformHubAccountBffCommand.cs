/*
 * Carries the id of the PlatformHub account to delete; the response has no content.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class DeletePlatformHubAccountBffCommand : ICommand<DeletePlatformHubAccountBffCommand, DeletePlatformHubAccountBffResponse>
{
    protected DeletePlatformHubAccountBffCommand() { }

    public DeletePlatformHubAccountBffCommand(AccountId id)
    {
        Id = id;
    }

    [Required]
    public AccountId Id { get; set; } = null!;
}

public class DeletePlatformHubAccountBffResponse : IResponse
{
    /// <summary>
    /// Public and parameterless because the response carries no data.
    /// </summary>
    public DeletePlatformHubAccountBffResponse()
    {
    }
}
