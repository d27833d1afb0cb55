/*
 * Message contracts for changing an existing Platform Hub account. The command names the account
 * by id and carries its new name, details, description and slug. The response is empty.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

[MessageContract]
public class ModifyPlatformHubAccountCommand : ICommand<ModifyPlatformHubAccountCommand, ModifyPlatformHubAccountResponse>, ISystemScoped
{
    protected ModifyPlatformHubAccountCommand() { }
    public ModifyPlatformHubAccountCommand(AccountId id, string name, AccountDetailsResource details)
    {
        Id = id;
        Name = name;
        Details = details;
    }
    
    [Required]
    public AccountId Id { get; set; }
    [Required]
    public string Name { get; set; }
    [Required]
    public AccountDetailsResource Details { get; set; }
    
    [Optional]
    public string? Description { get; set; }
    
    /// <summary>
    /// A null or empty slug makes the handler keep the current slug or create a new one.
    /// </summary>
    [Optional]
    public string? Slug { get; set; }
}

/// <summary>
/// Has no members; it only signals that the change was saved.
/// </summary>
[MessageContract]
public class ModifyPlatformHubAccountResponse
{
    
}
