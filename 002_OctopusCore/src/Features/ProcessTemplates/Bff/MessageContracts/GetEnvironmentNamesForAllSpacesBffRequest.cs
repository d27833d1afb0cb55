/*
 * Message contracts for a request that takes no parameters and asks for environment names across
 * all spaces. The answer is an array of entries, each pairing an environment's id and name with
 * its space's id and name.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

[MessageContract]
public class GetEnvironmentNamesForAllSpacesBffRequest : IRequest<GetEnvironmentNamesForAllSpacesBffRequest, GetEnvironmentNamesForAllSpacesBffResponse>
{
    public GetEnvironmentNamesForAllSpacesBffRequest()
    {
    }
}

[MessageContract]
public class GetEnvironmentNamesForAllSpacesBffResponse
{
    public GetEnvironmentNamesForAllSpacesBffResponse(EnvironmentSpaceInfo[] environments)
    {
        Environments = environments;
    }

    /// <summary>
    /// Marked required, so a response is expected to carry an array, even an empty one.
    /// </summary>
    [Required] public EnvironmentSpaceInfo[] Environments { get; set; }
}

/// <summary>
/// Plain data carried inside the response array; it has no MessageContract attribute of its own.
/// </summary>
public class EnvironmentSpaceInfo
{
    public EnvironmentSpaceInfo(string id, string name, SpaceId spaceId, string spaceName)
    {
        Id = id;
        Name = name;
        SpaceId = spaceId;
        SpaceName = spaceName;
    }

    public string Id { get; set; }

    public string Name { get; set; }

    public SpaceId SpaceId { get; set; }

    public string SpaceName { get; set; }
}
