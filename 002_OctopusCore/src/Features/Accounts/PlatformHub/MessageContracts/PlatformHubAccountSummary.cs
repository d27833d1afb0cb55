/*
 * Pairs a PlatformHub account's id and name as plain strings, both set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class PlatformHubAccountSummary
{
    public PlatformHubAccountSummary(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
}
