/*
 * Message contracts for creating a Platform Hub account. The command carries name, details,
 * description and slug, and the response returns the new account's id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

[MessageContract]
public class CreatePlatformHubAccountCommand : ICommand<CreatePlatformHubAccountCommand, CreatePlatformHubAccountResponse>, ISystemScoped
{
    protected CreatePlatformHubAccountCommand() { }
    public CreatePlatformHubAccountCommand(string name, AccountDetailsResource details)
    {
        Name = name;
        Details = details;
    }

    [Required]
    public string Name { get; set; }
    [Required]
    public AccountDetailsResource Details { get; set; }
    
    [Optional]
    public string? Description { get; set; }
    
    /// <summary>
    /// A null or empty slug makes the handler derive one from the name.
    /// </summary>
    [Optional]
    public string? Slug { get; set; }
}

/// <summary>
/// Returned by the create handler, carrying the id the handler allocated.
/// </summary>
[MessageContract]
public class CreatePlatformHubAccountResponse
{
    public CreatePlatformHubAccountResponse(AccountId id)
    {
        Id = id;
    }
    
    protected CreatePlatformHubAccountResponse() { }
    
    [Required]
    public AccountId Id { get; set; }
}
