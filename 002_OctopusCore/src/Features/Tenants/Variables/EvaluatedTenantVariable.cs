/*
 * Describes one tenant variable with its tenant, owner and environment scope, together with its
 * value or the template whose value is missing.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Features.Tenants.Variables;

public class EvaluatedTenantVariable
{
    /// <summary>
    /// IsProject can only be set here; the missing-variable loader passes true for project owners
    /// and false for library variable set owners.
    /// </summary>
    public EvaluatedTenantVariable(bool isProject)
    {
        IsProject = isProject;
    }

    public TenantId TenantId { get; set; }

    public ActionTemplateParameter MissingVariableTemplate { get; set; }

    public string OwnerId { get; set; }

    public bool IsProject { get; }

    public DeploymentEnvironmentId? EnvironmentId { get; set; }

    public List<DeploymentEnvironmentId> EnvironmentIds { get; set; }

    public PropertyValue Value { get; set; }

    /// <summary>
    /// A null Value, a null inner value or an empty string all count as missing.
    /// </summary>
    public bool IsMissing => string.IsNullOrEmpty(Value?.Value);

    public bool IsDefault { get; set; }
}
