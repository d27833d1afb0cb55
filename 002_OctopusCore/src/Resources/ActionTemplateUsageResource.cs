using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// One use of an action template in a project's deployment or runbook process, as the API lists it,
/// with links to the project and its process.
/// </summary>
public class ActionTemplateUsageResource : Resource
{
    public string? ActionTemplateId { get; set; }
    public string? ProcessId { get; set; }
    public ProcessType ProcessType { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectSlug { get; set; }
    public string? ProjectName { get; set; }
    public string? RunbookId { get; set; }
    public string? RunbookName { get; set; }
    public string? Branch { get; set; }
    public string? Release { get; set; }
    public string? Version { get; set; }
    public string? StepId { get; set; }
    public string? StepName { get; set; }
    public string? ActionId { get; set; }
    public string? ActionName { get; set; }
    public string? DeploymentProcessId { get; set; }
}
