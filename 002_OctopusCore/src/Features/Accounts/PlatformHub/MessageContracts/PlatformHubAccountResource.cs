/*
 * Outward form of a Platform Hub account as returned by the get handlers. It carries id, name,
 * optional description, details and slug.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

/// <summary>
/// Id, Name, Details and Slug are declared required, so any object initializer creating this type
/// must set all four.
/// </summary>
[MessageContract]
public class PlatformHubAccountResource : Octopus.Core.Resources.INamedResource
{
    [Required]
    public required AccountId Id { get; set; }

    [Required]
    public required string Name { get; set; }
    
    [Optional]
    public string? Description { get; set; }

    [Required]
    public required AccountDetailsResource Details { get; set; }
    
    [Required]
    public required string Slug { get; set; }
}
