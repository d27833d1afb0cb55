/*
 * Defines the response that lists platform hub accounts as id and name pairs; the array and each
 * pair's fields are marked required and are set by constructors.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts.Bff;

[MessageContract]
public class GetPlatformHubAccountNamesBffResponse
{
    public GetPlatformHubAccountNamesBffResponse(IdAndName[] accounts) => Accounts = accounts;

    [Required] public IdAndName[] Accounts { get; set; }

    public class IdAndName
    {
        public IdAndName(string id, string name)
        {
            Id = id;
            Name = name;
        }

        [Required] public string Id { get; set; }

        [Required] public string Name { get; set; }
    }
}
