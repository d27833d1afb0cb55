/*
 * BFF response that lists accounts as id-and-name pairs. The nested IdAndName holds one pair, set
 * through its primary constructor, and both values are marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class GetPlatformHubAccountNamesBffResponse : IResponse
{
    public GetPlatformHubAccountNamesBffResponse(IdAndName[] accounts)
    {
        Accounts = accounts;
    }

    [Required]
    public IdAndName[] Accounts { get; set; }

    public class IdAndName(string id, string name)
    {
        [Required]
        public string Id { get; set; } = id;

        [Required]
        public string Name { get; set; } = name;
    }
}
