/*
 * Produces validation failures for process template usages when the license checker says process
 * templates can't be used; when they can, nothing is produced. Each new usage is matched to an
 * original usage by id. One with no match fails as an addition, and a matched one fails if any
 * field it tracks differs. Usages that were dropped from the list give no failure, so removing a
 * usage stays allowed.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Updaters;

public static class ProcessTemplatesLicenseCheckValidator
{
    /// <summary>
    /// The method is an iterator, so the license check and comparisons run only when the result is
    /// enumerated, and again each time it is enumerated.
    /// </summary>
    public static IEnumerable<ValidationFailure> Validate(
        IReadOnlyList<ProcessTemplateUsage> originalUsages,
        IReadOnlyList<ProcessTemplateUsage> newUsages,
        ProcessTemplatesLicenseChecker licenseChecker)
    {
        if (licenseChecker.CanUseProcessTemplates())
        {
            yield break;
        }

        foreach (var newUsage in newUsages)
        {
            var originalUsage = originalUsages.FirstOrDefault(u => u.Id == newUsage.Id);
            if (originalUsage == null)
            {
                // The failure has an empty property name, so it points at no single field.
                yield return new ValidationFailure(string.Empty,
                    "You can't add new process templates to this process. Process Templates are available on the Enterprise tier — contact sales@vendor.example to learn more.");
                continue;
            }

            // Disabling a usage is allowed but enabling one is not, because IsDisabled counts only
            // when it goes from true to false. SequenceEqual compares in order, so the same
            // parameter values in a different order count as a change.
            var hasChanges =
                originalUsage.Name != newUsage.Name ||
                originalUsage.Slug != newUsage.Slug ||
                (originalUsage.IsDisabled && !newUsage.IsDisabled) ||
                originalUsage.ProcessTemplateSlug != newUsage.ProcessTemplateSlug ||
                originalUsage.UpgradeConstraint != newUsage.UpgradeConstraint ||
                !originalUsage.ParameterValues.SequenceEqual(newUsage.ParameterValues) ||
                !originalUsage.PackageParameterValues.SequenceEqual(newUsage.PackageParameterValues) ||
                !originalUsage.ProjectParameterValues.SequenceEqual(newUsage.ProjectParameterValues) ||
                !originalUsage.SensitiveParameterValues.SequenceEqual(newUsage.SensitiveParameterValues);

            if (hasChanges)
            {
                yield return new ValidationFailure(string.Empty,
                    $"You can't modify the process template '{newUsage.Name}'. Process Templates are available on the Enterprise tier — contact sales@vendor.example to learn more.");
            }
        }
    }
}
