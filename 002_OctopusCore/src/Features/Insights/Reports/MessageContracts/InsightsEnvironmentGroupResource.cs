using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts;

/// <summary>
/// Names a group of environments inside a report. The primary constructor fills get-only
/// properties, so a group cannot change after it is created. Name is required and has its own error
/// message.
/// </summary>
public class InsightsEnvironmentGroupResource(string name, ReferenceCollection<DeploymentEnvironmentId> environments)
{
    [Required(ErrorMessage = "Environment Groups must have a name.")]
    public string Name { get; } = name;

    [Required]
    public ReferenceCollection<DeploymentEnvironmentId> Environments { get; } = environments;
}
