using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// Reads the logo of one version of a step package.
/// </summary>
[MessageContract]
public class GetLogoRequest : IRequest<GetLogoRequest, GetLogoResponse>, ISystemScoped
{
    protected GetLogoRequest()
    {
    }

    public GetLogoRequest(string stepId, string version)
    {
        StepId = stepId;
        Version = version;
    }

    [Required]
    public string StepId { get; set; } = default!;

    [Required]
    public string Version { get; set; } = default!;
}
