/*
 * Checks posted tenant variable payloads against the tenant's connected owners, templates and
 * environments, and against stored variables, collecting problems into a shared error list instead
 * of stopping at the first one. Validate groups payloads by template id and runs the per-payload
 * checks on each payload whose owner is known. It then runs the duplicate checks once per template
 * group. A payload with an unknown owner gets at most an owner error and skips every other check.
 * The collected errors are returned as a single result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables.Validation;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class TenantVariableValidator : ITenantVariableValidator
    {
        /// <summary>
        /// Every Ensure helper appends here, and Validate passes this list to the result.
        /// </summary>
        private readonly List<TenantVariableValidationException> errors = new List<TenantVariableValidationException>();

        public TenantVariableValidationResult Validate(
            IReadOnlyList<ITenantVariablePayload> postedVariables,
            IReadOnlyList<TenantVariable> existingValues,
            IReadOnlyDictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> connectedEnvironments,
            IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates)
        {
            // ToDictionary throws if two stored variables share an id, so existing ids must be
            // unique.
            var existingValueDictionary = existingValues.ToDictionary(v => v.Id, v => v);

            // Duplicate checks are made per template id across all owners in the post, so two
            // payloads with the same template but different owners land in one group.
            foreach (var templateGroup in postedVariables.GroupBy(x => x.TemplateId))
            {
                var variablesWithScope = new List<ITenantVariablePayload>();
                var unscoped = new List<ActionTemplateParameterId>();

                foreach (var tvp in templateGroup)
                {
                    // A key missing from the environment map means the owner is not connected to
                    // the tenant. Any later check keyed on the owner would then only repeat this
                    // failure.
                    if (OwnerDoesNotExist(connectedEnvironments, tvp))
                    {
                        if (tvp is TenantProjectVariablePayload)
                        {
                            errors.Add(new InvalidProjectException(tvp.TemplateId.ToActionTemplateParameterId(), tvp.OwnerId));
                            continue;
                        }

                        if (tvp is TenantCommonVariablePayload)
                        {
                            errors.Add(new InvalidVariableSetException(tvp.TemplateId.ToActionTemplateParameterId(), tvp.OwnerId));
                            continue;
                        }

                        // A payload that is neither project nor common still skips all checks when
                        // its owner is unknown, and it adds no error.
                        continue;
                    }

                    // These three checks run on every payload with a known owner, and each may add
                    // its own error independently.
                    EnsureExistingAndPostedVariablesMatch(existingValueDictionary, tvp);
                    EnsureTemplateIsConnected(connectedTemplates, tvp);
                    EnsureScopeIsValid(connectedEnvironments, tvp);

                    // A payload with no environment ids counts as unscoped. It is not checked for
                    // duplicate environments.
                    if (tvp.Scope.EnvironmentIds.IsNullOrEmpty())
                    {
                        unscoped.Add(tvp.TemplateId.ToActionTemplateParameterId());
                        continue;
                    }

                    variablesWithScope.Add(tvp);
                }

                EnsureNoDuplicateUnscopedVariables(unscoped, templateGroup);
                EnsureNoDuplicateScopes(variablesWithScope, templateGroup.Key.ToActionTemplateParameterId());
            }

            return new TenantVariableValidationResult(errors);
        }

        private void EnsureNoDuplicateUnscopedVariables(IReadOnlyList<ActionTemplateParameterId> unscoped,
            IGrouping<string, ITenantVariablePayload> templateGroup)
        {
            // More than one unscoped payload for a template is an error, whichever owners the
            // payloads have; one or zero is fine.
            if (unscoped.Count > 1)
            {
                errors.Add(new DuplicateUnscopedVariableException(templateGroup.Key.ToActionTemplateParameterId()));
            }
        }

        private void EnsureNoDuplicateScopes(IReadOnlyList<ITenantVariablePayload> tenantVariablesInTemplate, ActionTemplateParameterId templateId)
        {
            var duplicateEnvironmentIds = new List<DeploymentEnvironmentId>();
            // If every scoped payload is a project variable, environments may repeat across
            // projects but not within one. For example, projects A and B both scoped to env-1
            // pass, while A scoped to env-1 twice fails. If any common payload is present,
            // everything is pooled, so A and a variable set both using env-1 fail. An empty list
            // satisfies All and yields no error.
            if (tenantVariablesInTemplate.All(tenantVariablePayload => tenantVariablePayload is TenantProjectVariablePayload))
            {
                foreach (var byOwner in tenantVariablesInTemplate.GroupBy(variable => variable.OwnerId))
                {
                    duplicateEnvironmentIds.AddRange(byOwner.SelectMany(variable => variable.Scope.EnvironmentIds)
                        .GroupBy(environmentId => environmentId.Value).Where(environmentGroup => environmentGroup.Count() > 1)
                        .Select(environmentGroup => environmentGroup.Key.ToDeploymentEnvironmentId()));
                }            
            }
            else
            {
                // Common variables with project scope are combined with other variables
                duplicateEnvironmentIds.AddRange(tenantVariablesInTemplate.SelectMany(variable => variable.Scope.EnvironmentIds)
                    .GroupBy(environmentId => environmentId.Value)
                    .Where(environmentGroup => environmentGroup.Count() > 1)
                    .Select(environmentGroup => environmentGroup.Key.ToDeploymentEnvironmentId()));            
            }

            // All duplicate environments for the template go into one exception rather than one
            // per environment.
            if (duplicateEnvironmentIds.Any())
            {
                errors.Add(new DuplicateScopeException(templateId, duplicateEnvironmentIds));
            }
        }

        private void EnsureScopeIsValid(IReadOnlyDictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> variableSetEnvironments, ITenantVariablePayload tvp)
        {
            // An unknown owner was already reported by Validate, and an unscoped payload has
            // nothing to check.
            if (!variableSetEnvironments.TryGetValue(tvp.OwnerId, out var environmentIds) || tvp.Scope.EnvironmentIds.IsNullOrEmpty())
                return;
            
            // Each scoped environment id must be in the owner's connected environment set. The
            // failing ids are gathered so that one exception lists them all.
            var invalidEnvironments = tvp.Scope.EnvironmentIds.Where(e => EnvironmentNotConnectedToTenant(variableSetEnvironments, tvp, e)).ToList();

            if (invalidEnvironments.Any())
            {
                errors.Add(new InvalidScopeException(tvp.TemplateId.ToActionTemplateParameterId(), invalidEnvironments));
            }
        }

        private void EnsureTemplateIsConnected(IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates,
            ITenantVariablePayload tvp)
        {
            // An owner with no entry in the template map counts as not connected.
            if (TemplateNotConnectedToOwner(connectedTemplates, tvp))
            {
                // Payload types other than project and common fall through the switch, and no
                // error is added for them.
                switch (tvp)
                {
                    case TenantProjectVariablePayload _:
                        errors.Add(new InvalidProjectTemplateException(tvp.TemplateId.ToActionTemplateParameterId(), tvp.OwnerId));
                        break;
                    case TenantCommonVariablePayload _: 
                        errors.Add(new InvalidVariableSetTemplateException(tvp.TemplateId.ToActionTemplateParameterId(), tvp.OwnerId));
                        break;
                }
            }
        }

        private void EnsureExistingAndPostedVariablesMatch(IReadOnlyDictionary<string, TenantVariable> existingValues, ITenantVariablePayload tvp)
        {
            // A payload without an id is new and has no stored variable to compare against. An id
            // not found among stored values is also passed through unchecked.
            if (tvp.Id.IsNullOrEmpty()) { return; }

            if (existingValues.TryGetValue(tvp.Id, out var existingVariable))
            {
                // The three branches report exactly the stored properties that differ: both owner
                // and template, only owner, or only template. When both match, nothing is added.
                if (!OwnerIdMatches(existingVariable, tvp) && !TemplateIdMatches(existingVariable, tvp))
                {
                    errors.Add(new ConflictingPropertiesException(tvp.TemplateId.ToActionTemplateParameterId(), [existingVariable.OwnerId, existingVariable.VariableTemplateId]));
                    return;
                }

                if (!OwnerIdMatches(existingVariable, tvp) && TemplateIdMatches(existingVariable, tvp))
                {
                    errors.Add(new ConflictingPropertiesException(tvp.TemplateId.ToActionTemplateParameterId(), [existingVariable.OwnerId]));
                    return;
                }

                if (OwnerIdMatches(existingVariable, tvp) && !TemplateIdMatches(existingVariable, tvp))
                {
                    errors.Add(new ConflictingPropertiesException(tvp.TemplateId.ToActionTemplateParameterId(), [existingVariable.VariableTemplateId]));
                    return;
                }
            }
        }

        private bool EnvironmentNotConnectedToTenant(IReadOnlyDictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> variableSetEnvironments,
            ITenantVariablePayload tvp,
            DeploymentEnvironmentId environmentId)
        {
            // Returning true treats every environment of an unknown owner as invalid.
            if (!variableSetEnvironments.TryGetValue(tvp.OwnerId, out var environments))
            {
                return true;
            }
            // The id is rebuilt from its Value, so the Contains check compares by the underlying
            // string.
            return !environments.Contains(environmentId.Value.ToDeploymentEnvironmentId());
        }

        private bool TemplateNotConnectedToOwner(IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates,
            ITenantVariablePayload tvp)
        {
            if (connectedTemplates.TryGetValue(tvp.OwnerId, out var templates))
            {
                // Parameter ids are compared with the payload's template id. The posted template
                // must be one of the owner's parameters.
                return !templates.Select(t => t.Id).Contains(tvp.TemplateId);
            }

            return true;
        }

        private bool TemplateIdMatches(TenantVariable existingVariable, ITenantVariablePayload tvp)
        {
            return existingVariable.VariableTemplateId == tvp.TemplateId;
        }

        private bool OwnerIdMatches(TenantVariable existingVariable, ITenantVariablePayload tvp)
        {
            return existingVariable.OwnerId == tvp.OwnerId;
        }

        private bool OwnerDoesNotExist(IReadOnlyDictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> connectedEnvironments,
            ITenantVariablePayload tvp)
        {
            // Membership in the environment map is what defines an owner as existing, even if its
            // environment set is empty.
            return !connectedEnvironments.ContainsKey(tvp.OwnerId);
        }
    }

}
