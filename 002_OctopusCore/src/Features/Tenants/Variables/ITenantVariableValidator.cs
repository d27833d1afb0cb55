/*
 * Declares validation of posted tenant variables against saved ones, given environment IDs and
 * action template parameters, each held in dictionaries keyed by string.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables.Validation;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.Variables;

/// <summary>
/// Inputs arrive only as read-only lists and dictionaries, so outcomes are reported through the
/// returned result object.
/// </summary>
public interface ITenantVariableValidator
{
    /// <summary>
    /// Validates a tenant variable, returning an object to indicate validation outcomes.
    /// </summary>
    TenantVariableValidationResult Validate(IReadOnlyList<ITenantVariablePayload> postedVariables,
        IReadOnlyList<TenantVariable> existingVariables, IReadOnlyDictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> connectedEnvironments,
        IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates);
}
