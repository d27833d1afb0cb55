/*
 * Defines a request for environments across every space and its reply, an array of
 * BaseEnvironmentV2Resource. The request is not space-scoped and has no public constructor, so it
 * is filled through its properties; two optional strings narrow the result to one space or away
 * from one.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetAllEnvironmentsAcrossAllSpacesBffResponse
{
    protected GetAllEnvironmentsAcrossAllSpacesBffResponse()
    {
    }

    public GetAllEnvironmentsAcrossAllSpacesBffResponse(BaseEnvironmentV2Resource[] environments)
    {
        Environments = environments;
    }

    [Required(AllowEmptyStrings = false)]
    public BaseEnvironmentV2Resource[] Environments { get; set; }
}

[MessageContract]
public class GetAllEnvironmentsAcrossAllSpacesBffRequest : IRequest<GetAllEnvironmentsAcrossAllSpacesBffRequest, GetAllEnvironmentsAcrossAllSpacesBffResponse>
{
    protected GetAllEnvironmentsAcrossAllSpacesBffRequest() { }

    /// <summary>
    /// Both filters are plain strings, not SpaceId values, and either may stay null.
    /// </summary>
    [Description("Filter results to environments in space")]
    [Optional]
    public string? FilterBySpace { get; set; }

    [Description("Filter results to environments not in space")]
    [Optional]
    public string? FilterByExcludedSpace { get; set; }
}
