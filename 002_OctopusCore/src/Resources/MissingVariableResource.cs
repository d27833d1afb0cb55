using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Resources;

/// <summary>
/// One variable template a tenant has no value for. A project template fills ProjectId and
/// EnvironmentId; a library variable set template fills LibraryVariableSetId.
/// </summary>
public class MissingVariableResource
{
    public MissingVariableResource()
    {
        Links = new LinkCollection();
    }

    public string? ProjectId { get; set; }
    public DeploymentEnvironmentId? EnvironmentId { get; set; }
    public string? LibraryVariableSetId { get; set; }
    public string VariableTemplateId { get; set; } = string.Empty;
    public string? VariableTemplateName { get; set; }
    public LinkCollection Links { get; }
}
