using CalvaDor.MessageContracts.Features.Forms;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// What a deployment or run would do: the steps it would execute, the form of prompted variables to
/// fill in, and whether guided failure is on by default.
/// </summary>
public class DeploymentPreviewBaseResource
{
    public List<DeploymentTemplateStep> StepsToExecute { get; set; } = new();

    public Form Form { get; set; } = new();

    public bool UseGuidedFailureModeByDefault { get; set; }
}
