/*
 * Carries the input for creating a PlatformHub account: a name and account details are required,
 * while description and slug are optional. The response wraps the created account as an
 * AccountResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class CreatePlatformHubAccountBffCommand : ICommand<CreatePlatformHubAccountBffCommand, CreatePlatformHubAccountBffResponse>
{
    /// <summary>
    /// Builds an instance without arguments, leaving Name and Details null until they are set.
    /// </summary>
    protected CreatePlatformHubAccountBffCommand()
    {
    }

    public CreatePlatformHubAccountBffCommand(
        string name,
        AccountDetailsResource details)
    {
        Name = name;
        Details = details;
    }

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public AccountDetailsResource Details { get; set; } = null!;

    /// <summary>
    /// The handler trims this and requires it to be shorter than 10240 characters.
    /// </summary>
    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// When null, the handler derives a slug from the name.
    /// </summary>
    [Optional]
    public string? Slug { get; set; }
}

public class CreatePlatformHubAccountBffResponse : IResponse
{
    protected CreatePlatformHubAccountBffResponse()
    {
    }

    public CreatePlatformHubAccountBffResponse(AccountResource resource)
    {
        Resource = resource;
    }

    [Required]
    public AccountResource Resource { get; set; } = null!;
}
