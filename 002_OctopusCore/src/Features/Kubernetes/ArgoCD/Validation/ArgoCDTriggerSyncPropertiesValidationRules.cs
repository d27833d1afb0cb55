/*
 * Adds one rule: when the sync mode property is exactly "PerEnvironment", the sync environment
 * list or its template parameter must be non-empty. A missing key reads as null and counts as
 * empty. The failure is reported under the sync mode property.
 */
using FluentValidation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using OctopusVariables = Octopus.Variables.Special.SpecialVariables.Action.ArgoCD;
using System.Collections.Generic;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Validation;

public static class ArgoCDTriggerSyncPropertiesValidationRules
{
    public static void AddValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
    {
        validator.RuleFor(a => a.Properties)
                 .Cascade(CascadeMode.Stop)
                 .Must(p => !p.GetValueOrDefault(OctopusVariables.Sync.Environments).IsNullOrEmpty() ||
                            !p.GetValueOrDefault(OctopusVariables.Sync.EnvironmentsTemplateParameter).IsNullOrEmpty())
                 .OverridePropertyName(OctopusVariables.Sync.Mode)
                 .WithMessage("Please specify environments to trigger sync's in.")
                 .When(a => a.Properties.GetValueOrDefault(OctopusVariables.Sync.Mode) == "PerEnvironment");

    }
}
