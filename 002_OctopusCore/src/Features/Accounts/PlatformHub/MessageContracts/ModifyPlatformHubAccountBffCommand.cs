/*
 * Carries the input for changing an existing PlatformHub account: the target id, the new name and
 * the new details are required, while description and slug are optional. The response wraps the
 * updated account as an AccountResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

/// <summary>
/// Replaces name, description, slug and details as a whole rather than patching single fields.
/// </summary>
public class ModifyPlatformHubAccountBffCommand : ICommand<ModifyPlatformHubAccountBffCommand, ModifyPlatformHubAccountBffResponse>
{
    protected ModifyPlatformHubAccountBffCommand()
    {
    }

    public ModifyPlatformHubAccountBffCommand(
        string name,
        AccountDetailsResource details,
        AccountId accountId)
    {
        Name = name;
        Details = details;
        AccountId = accountId;
    }

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public AccountDetailsResource Details { get; set; } = null!;

    /// <summary>
    /// Selects the stored account to change; it is not itself changed.
    /// </summary>
    [Required]
    public AccountId AccountId { get; set; } = null!;

    /// <summary>
    /// The handler trims this and requires it to be shorter than 10240 characters.
    /// </summary>
    [Optional]
    public string? Description { get; set; }
    
    /// <summary>
    /// When null, the handler keeps the account's existing slug or obtains a new one.
    /// </summary>
    [Optional]
    public string? Slug { get; set; }
}

public class ModifyPlatformHubAccountBffResponse : IResponse
{
    protected ModifyPlatformHubAccountBffResponse()
    {
    }

    public ModifyPlatformHubAccountBffResponse(AccountResource resource)
    {
        Resource = resource;
    }

    [Required]
    public AccountResource Resource { get; set; } = null!;
}
