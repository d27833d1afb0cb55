/*
 * A flat record of one place where an action template is used: the project, process, step and
 * action that refer to it, the template version, and the release or, for VCS-based projects, the
 * branch and deployment process.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Projects;

public class ActionTemplateUsage
{
    public string? ActionTemplateId { get; set; }

    public string? RunbookId { get; set; }
    /// <summary>
    /// default! only silences the nullable warning; the property holds its type's default until a
    /// value is assigned.
    /// </summary>
    public ProcessType ProcessType { get; set; } = default!;
    public string? ProcessId { get; set; }
    public string? ActionId { get; set; }
    public string? ActionName { get; set; }
    public string? RunbookName { get; set; }
    public string? StepId { get; set; }
    public string? StepName { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? ProjectSlug { get; set; }

    public string? Version { get; set; }

    /// <summary>
    /// Only populated for VCS-based projects
    /// </summary>
    public string? DeploymentProcessId { get; set; }
    
    /// <summary>
    /// Only populated for VCS-based projects
    /// </summary>
    public string? Branch { get; set; }
    
    public string? Release { get; set; }

    /// <summary>
    /// Like ProcessType, this starts at its type's default until a value is assigned.
    /// </summary>
    public Space Space { get; set; } = default!;
}
