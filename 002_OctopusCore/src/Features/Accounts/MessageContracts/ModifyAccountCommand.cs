/*
 * Defines the command that updates an existing account, identified by space and account id, and
 * the response that returns the account resource after the change. It mirrors the create command's
 * fields and adds the required AccountId. The public constructor sets all four required
 * properties, and the optional scoping values are set afterwards.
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
public class ModifyAccountCommand : ICommand<ModifyAccountCommand, ModifyAccountResponse>,
                                    ISpaceScoped
{
    /// <summary>
    /// Protected, so outside code cannot create a command without the required values.
    /// </summary>
    protected ModifyAccountCommand()
    {
    }

    public ModifyAccountCommand(
        string name,
        SpaceId spaceId,
        // We don't use AccountDetails here because we don't want AccountResourceConverter to perform the pasword/key conversions
        // Since the details are in ConfigurationValue format
        AccountDetailsResource details,
        AccountId accountId
    )
    {
        Name = name;
        SpaceId = spaceId;
        Details = details;
        AccountId = accountId;
    }

    [Required]
    public string Name { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public AccountDetailsResource Details { get; set; }

    [Required]
    public AccountId AccountId { get; set; }

    /// <summary>
    /// Description defaults to an empty string and is non-nullable here, whereas the create command
    /// leaves it null when unset.
    /// </summary>
    [Optional]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// The scoping collections start empty rather than null, so an unset scope arrives as an empty
    /// collection.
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
public class ModifyAccountResponse
{
    protected ModifyAccountResponse()
    {
    }

    public ModifyAccountResponse(AccountResource resource)
    {
        Resource = resource;
    }

    [Required]
    public AccountResource Resource { get; set; }
}
