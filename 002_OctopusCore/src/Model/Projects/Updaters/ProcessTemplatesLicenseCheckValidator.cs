/*
 * Produces validation failures for process template usage changes that are not allowed when the
 * license check reports process templates as unavailable. Each new usage is matched to an original
 * usage by id. Unmatched usages count as additions, and matched ones are compared field by field.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates;

namespace Octopus.Core.Model.Projects.Updaters;

public static class ProcessTemplatesLicenseCheckValidator
{
    /// <summary>
    /// As an iterator, nothing runs, including the license check, until the result is enumerated. A
    /// licensed instance yields nothing, and usages present only in originalUsages produce no
    /// failure.
    /// </summary>
    public static IEnumerable<ValidationFailure> Validate(
        IReadOnlyList<ProcessTemplateUsage> originalUsages,
        IReadOnlyList<ProcessTemplateUsage> newUsages,
        ProcessTemplatesLicenseChecker licenseChecker)
    {
        var canUseProcessTemplates = licenseChecker.CanUseProcessTemplates();
        if (canUseProcessTemplates)
        {
            yield break;
        }

        foreach (var newUsage in newUsages)
        {
            var oldUsage = originalUsages.FirstOrDefault(u => u.Id == newUsage.Id);

            if (oldUsage is null)
            {
                yield return new ValidationFailure(
                    string.Empty,
                    $"You can't add new process templates to this process. Process Templates are available on the Enterprise tier — contact sales@vendor.example to learn more.");
                continue;
            }

            // Disabling a usage is allowed but re-enabling it is not. The value lists are compared
            // in order, so reordering the same values counts as a change.
            if (oldUsage.Name != newUsage.Name
                || oldUsage.Slug != newUsage.Slug
                || (oldUsage.IsDisabled && !newUsage.IsDisabled)
                || oldUsage.ProcessTemplateSlug != newUsage.ProcessTemplateSlug
                || oldUsage.UpgradeConstraint != newUsage.UpgradeConstraint
                || !oldUsage.ParameterValues.SequenceEqual(newUsage.ParameterValues)
                || !oldUsage.PackageParameterValues.SequenceEqual(newUsage.PackageParameterValues)
                || !oldUsage.ProjectParameterValues.SequenceEqual(newUsage.ProjectParameterValues)
                || !oldUsage.SensitiveParameterValues.SequenceEqual(newUsage.SensitiveParameterValues))
            {
                yield return new ValidationFailure(
                    string.Empty,
                    $"You can't modify the process template '{newUsage.Name}'. Process Templates are available on the Enterprise tier — contact sales@vendor.example to learn more.");
            }
        }
    }
}
