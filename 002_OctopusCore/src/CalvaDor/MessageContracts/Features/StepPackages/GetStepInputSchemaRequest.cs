using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// Reads the input schema of one version of a step package.
/// </summary>
[MessageContract]
public class GetStepInputSchemaRequest : IRequest<GetStepInputSchemaRequest, GetStepInputSchemaResponse>, ISystemScoped
{
    protected GetStepInputSchemaRequest()
    {
    }

    public GetStepInputSchemaRequest(string stepId, string version)
    {
        StepId = stepId;
        Version = version;
    }

    [Required]
    public string StepId { get; set; } = default!;

    [Required]
    public string Version { get; set; } = default!;
}
