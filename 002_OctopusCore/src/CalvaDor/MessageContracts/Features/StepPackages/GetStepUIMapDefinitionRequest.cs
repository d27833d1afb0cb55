using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// Reads the source map of the user interface script of one version of a step package.
/// </summary>
[MessageContract]
public class GetStepUIMapDefinitionRequest : IRequest<GetStepUIMapDefinitionRequest, GetStepUIMapDefinitionResponse>, ISystemScoped
{
    protected GetStepUIMapDefinitionRequest()
    {
    }

    public GetStepUIMapDefinitionRequest(string stepId, string version)
    {
        StepId = stepId;
        Version = version;
    }

    [Required]
    public string StepId { get; set; } = default!;

    [Required]
    public string Version { get; set; } = default!;
}
