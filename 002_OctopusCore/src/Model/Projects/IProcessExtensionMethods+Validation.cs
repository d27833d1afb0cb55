/*
 * Collects validation failures for sensitive values stored directly in a version-controlled
 * process. The public method returns an empty list unless the project is version controlled.
 * Otherwise it walks the process elements in order, checking deployment steps through their
 * actions and process template usages through their sensitive parameter list. An action property
 * fails only when it is sensitive, has a value, and that value is not an Octostache expression, so
 * a variable reference passes. Each failure is keyed by the property or parameter name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Extensions;

namespace Octopus.Core.Model.Projects;

public static partial class IProcessExtensionMethods
{
    public static List<ValidationFailure> ValidateNoSensitiveValuesInVersionControlledProcess(this IProcess process, ProjectReference projectReference)
    {
        // Only version-controlled projects are checked; any other persistence type yields an empty
        // list without reading the process.
        if (projectReference.Project.PersistenceSettings.Type != PersistenceSettingsType.VersionControlled)
            return [];

        var validationFailures = new List<ValidationFailure>();

        var processElements = process.GetOrderedProcessElements();

        foreach (var processElement in processElements)
        {
            switch (processElement)
            {
                case DeploymentStep deploymentStep:
                    validationFailures.AddRange(ValidateActions(deploymentStep.Actions));
                    break;
                case ProcessTemplateUsage processTemplateUsage:
                    validationFailures.AddRange(ValidateProcessTemplateUsage(processTemplateUsage));
                    break;
                default:
                    // Any element type other than the two handled here throws instead of being
                    // skipped.
                    throw new ArgumentOutOfRangeException("Unknown process element type: " + processElement.GetType().Name);
            }
        }

        return validationFailures;
    }

    static List<ValidationFailure> ValidateActions(IReadOnlyList<DeploymentAction> actions)
    {
        // This yields one failure per incompatible key per action, so an action with two sensitive
        // literal values gives two failures, both naming the action.
        return actions
            .SelectMany(action => GetIncompatiblePropertyKeys(action), (action, propertyKey) => new ValidationFailure(propertyKey,
                $"The '{action.Name}' step contains a sensitive value in the parameter '{propertyKey}', which is not supported for version controlled projects or runbooks. To use this step, move the sensitive value to a variable and reference the variable in the parameter."))
            .ToList();
    }

    static List<ValidationFailure> ValidateProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
    {
        // Every listed sensitive parameter value becomes a failure, with none of the expression
        // check that action properties get.
        return processTemplateUsage.SensitiveParameterValues
            .Select(sensitiveParameterValue => new ValidationFailure(sensitiveParameterValue.Name,
                $"The '{processTemplateUsage.Name}' step contains a sensitive value in the parameter '{sensitiveParameterValue.Name}', which is not supported for version controlled projects or runbooks. To use this step, move the sensitive value to a variable and reference the variable in the parameter."))
            .ToList();
    }

    static IEnumerable<string> GetIncompatiblePropertyKeys(DeploymentAction deploymentAction)
    {
        return deploymentAction.Properties
            .Where(property => property.Value.IsSensitive &&
                               property.Value.HasValue &&
                               !property.Value.Value.IsAnOctostacheExpression()).Select(property => property.Key);
    }
}
