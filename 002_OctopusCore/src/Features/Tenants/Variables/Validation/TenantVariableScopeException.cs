/*
 * Errors about a variable's environment scope, carrying the environment ids involved alongside the
 * template parameter id. GetEnvironmentIds gathers these ids from every scope error so the mapper
 * can fetch names. The two subclasses pick between the invalid-scope and duplicate-scope messages.
 */
using System.Collections.Generic;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public class TenantVariableScopeException : TenantVariableValidationException
{
    public TenantVariableScopeException(
        ActionTemplateParameterId templateId,
        IReadOnlyList<DeploymentEnvironmentId> environmentIds) : base(templateId)
    {
        EnvironmentIds = environmentIds;
    }

    public IReadOnlyList<DeploymentEnvironmentId> EnvironmentIds { get; }
}

public class InvalidScopeException : TenantVariableScopeException
{
    public InvalidScopeException(
        ActionTemplateParameterId templateId,
        IReadOnlyList<DeploymentEnvironmentId> environmentIds) : base(templateId, environmentIds)
    {
    }
}

public class DuplicateScopeException : TenantVariableScopeException
{
    /// <summary>
    /// Takes a List, which is then exposed through the read-only list property.
    /// </summary>
    public DuplicateScopeException(
        ActionTemplateParameterId templateId,
        List<DeploymentEnvironmentId> environmentIds) : base(templateId, environmentIds)
    {
    }
}
