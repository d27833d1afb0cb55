/*
 * Defines the command that creates an account in a given space and the response that returns the
 * created account resource. Callers build the command through the constructor that takes name,
 * space and details. They then set any optional scoping properties before sending it as an
 * ICommand whose reply type is CreateAccountResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class CreateAccountCommand : ICommand<CreateAccountCommand, CreateAccountResponse>,
                                    ISpaceScoped
{
    /// <summary>
    /// Protected, so outside code must use the constructor below, which fills all three required
    /// properties.
    /// </summary>
    protected CreateAccountCommand()
    {
    }

    public CreateAccountCommand(
        string name,
        SpaceId spaceId,
        // We don't use AccountDetails here because we don't want AccountResourceConverter to perform the pasword/key conversions
        // Since the details are in ConfigurationValue format
        AccountDetailsResource details
    )
    {
        Name = name;
        SpaceId = spaceId;
        Details = details;
    }

    [Required]
    public string Name { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public AccountDetailsResource Details { get; set; }

    /// <summary>
    /// Unlike the modify command, Description has no default and may stay null.
    /// </summary>
    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// The three scoping collections start empty rather than null, so a command that never sets
    /// them still carries valid, empty scopes.
    /// </summary>
    [Optional]
    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    [Optional]
    public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

    [Optional]
    public ReferenceCollection TenantTags { get; set; } = new();

    [Optional]
    public string? TenantedDeploymentParticipation { get; set; }

    [Optional]
    public string? Slug { get; set; }
}

[MessageContract]
public class CreateAccountResponse
{
    protected CreateAccountResponse()
    {
    }

    public CreateAccountResponse(AccountResource resource)
    {
        Resource = resource;
    }

    [Required]
    public AccountResource Resource { get; set; }
}
