/*
 * Checks whether a new step or process template usage can be added to an ordered process, and
 * records every problem as a ValidationFailure on the process's ValidationResult instead of
 * throwing. ValidateProcessElement picks the checks by element type. Each check compares the
 * candidate with the elements already returned by GetOrderedProcessElements. Step checks look only
 * at top-level elements, while template usage checks also include the actions inside deployment
 * steps, through the lazy GetAll* iterators. Ids and slugs must match exactly to count as taken,
 * but names are compared ignoring case.
 */
using System;
using System.Collections.Generic;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Projects;

public static class IHaveOrderedProcessElementsExtensionMethods
{
    /// <summary>
    /// Entry point for validating an element before it joins the process; the type switch decides
    /// whether step rules or template usage rules apply.
    /// </summary>
    internal static void ValidateProcessElement(this IHaveOrderedProcessElements process, IProcessElement element)
    {
        switch (element)
        {
            case DeploymentStep step:
                process.ValidateDeploymentStepId(step.Id);
                process.ValidateDeploymentStepName(step.Name);
                process.ValidateDeploymentStepSlug(step.Slug);
                break;
            case ProcessTemplateUsage usage:
                process.ValidateProcessTemplateUsageId(usage.Id);
                process.ValidateProcessTemplateUsageName(usage.Name);
                process.ValidateProcessTemplateUsageSlug(usage.Slug);
                process.ValidateProcessTemplateUsageParameterValueNames(usage);
                break;
            default:
                // An element type with no rules here is a programming error, so it throws rather
                // than adding a validation failure.
                throw new DomainException("Unknown process element type: " + element.GetType().Name);
        }
    }

    /// <summary>
    /// Compares only against top-level element ids with case-sensitive string equality, and adds
    /// one failure for each matching element.
    /// </summary>
    internal static void ValidateDeploymentStepId(this IHaveOrderedProcessElements process, string id)
    {
        foreach (var step in process.GetOrderedProcessElements())
            if (step.Id == id)
                process.ValidationResult.Errors.Add(new ValidationFailure("Id",
                    $"Step id '{id}' is already in use in this {GetProcessType(process)}. Ids must be unique. Leave ids empty to have them automatically assigned by the system."));
    }

    /// <summary>
    /// Unlike the step id check, this also rejects ids already used by actions nested inside
    /// deployment steps.
    /// </summary>
    internal static void ValidateProcessTemplateUsageId(this IHaveOrderedProcessElements process, string id)
    {
        foreach (var elementId in GetAllIds(process))
            if (elementId == id)
                process.ValidationResult.Errors.Add(new ValidationFailure("Id",
                    $"Process template usage id '{id}' is already in use in this {GetProcessType(process)}. Ids must be unique. Leave ids empty to have them automatically assigned by the system."));
    }

    internal static void ValidateDeploymentStepName(this IHaveOrderedProcessElements process, string name)
    {
        // Format rules come first: the name must not be blank, must be at most 200 characters, and
        // must be usable as a path segment.
        try
        {
            Ensure.IsNotNullOrWhitespace(name, "Name");
            Ensure.LengthIsNotGreaterThan(name, 200, "Name");
            Ensure.IsAValidPathSegment(name, "Name");
        }
        catch (DomainException exception)
        {
            process.ValidationResult.Errors.Add(new ValidationFailure("Name", exception.Message));
            // A name that fails a format rule gets exactly one failure, and the uniqueness scan is
            // skipped for it.
            return;
        }

        // The comparison ignores case, so "Deploy" and "deploy" collide, and each colliding
        // top-level element adds its own failure.
        foreach (var step in process.GetOrderedProcessElements())
            if (name.Equals(step.Name, StringComparison.OrdinalIgnoreCase))
                process.ValidationResult.Errors.Add(new ValidationFailure("Name",
                    $"Step name '{name}' is already in use in this {GetProcessType(process)}. Names must be unique."));
    }

    internal static void ValidateProcessTemplateUsageName(this IHaveOrderedProcessElements process, string name)
    {
        try
        {
            Ensure.IsNotNullOrWhitespace(name, "Name");
            Ensure.LengthIsNotGreaterThan(name, 200, "Name");
            Ensure.IsAValidPathSegment(name, "Name");
        }
        catch (DomainException exception)
        {
            process.ValidationResult.Errors.Add(new ValidationFailure("Name", exception.Message));
            return;
        }

        // Scans top-level element names plus the names of actions inside deployment steps,
        // ignoring case.
        foreach (var elementName in GetAllNames(process))
            if (name.Equals(elementName, StringComparison.OrdinalIgnoreCase))
                process.ValidationResult.Errors.Add(new ValidationFailure("Name",
                    $"Process template usage name '{name}' is already in use in this {GetProcessType(process)}. Names must be unique."));
    }

    /// <summary>
    /// Slugs must match exactly, including case, to collide; only top-level elements are checked.
    /// </summary>
    internal static void ValidateDeploymentStepSlug(this IHaveOrderedProcessElements process, string slug)
    {
        foreach (var step in process.GetOrderedProcessElements())
            if (step.Slug == slug)
                process.ValidationResult.Errors.Add(new ValidationFailure("Slug",
                    $"Step slug '{slug}' is already in use in this {GetProcessType(process)}. Slugs must be unique."));
    }

    internal static void ValidateProcessTemplateUsageSlug(this IHaveOrderedProcessElements process, string slug)
    {
        // Includes action slugs inside deployment steps in the comparison.
        foreach (var existingSlug in GetAllSlugs(process))
            if (existingSlug == slug)
                process.ValidationResult.Errors.Add(new ValidationFailure("Slug",
                    $"Process template usage slug '{slug}' is already in use in this {GetProcessType(process)}. Slugs must be unique."));
    }

    /// <summary>
    /// Flags a parameter whose value is exactly its own name wrapped by EncloseInOctostacheBraces,
    /// ignoring case, since such a value refers only to itself.
    /// </summary>
    internal static void ValidateProcessTemplateUsageParameterValueNames(this IHaveOrderedProcessElements process, ProcessTemplateUsage processTemplateUsage)
    {
        foreach (var parameterValue in processTemplateUsage.ParameterValues)
            if (parameterValue.Name.EncloseInOctostacheBraces().Equals(parameterValue.Value, StringComparison.OrdinalIgnoreCase))
                process.ValidationResult.Errors.Add(new ValidationFailure("StringParameterValue",
                    $"Process template parameter '{parameterValue.Name}' in step '{processTemplateUsage.Name}' has a self-referencing value."));
    }

    /// <summary>
    /// Lazily yields each element's id, followed by the ids of its actions when it is a deployment
    /// step; for example, step S1 with actions A1 and A2 followed by usage U1 yields S1, A1, A2,
    /// U1.
    /// </summary>
    static IEnumerable<string> GetAllIds(IHaveOrderedProcessElements process)
    {
        foreach (var element in process.GetOrderedProcessElements())
        {
            yield return element.Id;

            if (element is DeploymentStep deploymentStep)
            {
                foreach (var action in deploymentStep.Actions)
                    yield return action.Id;
            }
        }
    }

    static IEnumerable<string> GetAllNames(IHaveOrderedProcessElements process)
    {
        foreach (var element in process.GetOrderedProcessElements())
        {
            yield return element.Name;

            if (element is DeploymentStep deploymentStep)
            {
                foreach (var action in deploymentStep.Actions)
                    yield return action.Name;
            }
        }
    }

    static IEnumerable<string> GetAllSlugs(IHaveOrderedProcessElements process)
    {
        foreach (var element in process.GetOrderedProcessElements())
        {
            yield return element.Slug;

            if (element is DeploymentStep deploymentStep)
            {
                foreach (var action in deploymentStep.Actions)
                    yield return action.Slug;
            }
        }
    }

    /// <summary>
    /// Supplies the process wording for error messages. It runs only while a failure message is
    /// being built, so an unrecognised process type throws only when a conflict is found.
    /// </summary>
    static string GetProcessType(IHaveOrderedProcessElements process)
    {
        return process switch
        {
            DeploymentProcess => "deployment process",
            RunbookProcess => "runbook process",
            ProjectTemplateDeploymentProcess => "project template deployment process",
            _ => throw new ArgumentException("Unknown process type: " + process.GetType().Name)
        };
    }
}
