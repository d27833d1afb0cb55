/*
 * Wraps the errors from validating tenant variables and extracts the distinct ids the message
 * mapper needs to look up names.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public class TenantVariableValidationResult(List<TenantVariableValidationException> errors)
{
    public List<TenantVariableValidationException> Errors { get; set; } = errors;

    /// <summary>
    /// A null list counts as valid, just like an empty one.
    /// </summary>
    public bool IsValid => Errors.IsNullOrEmpty();

    public IReadOnlyList<string> GetTemplateIds()
    {
        if (!Errors.IsNullOrEmpty())
        {
            return Errors.Select(e => e.TemplateId.Value).Distinct().ToList();
        }

        return [];
    }

    public IReadOnlyList<string> GetEnvironmentIds()
    {
        if (Errors.IsNullOrEmpty())
        {
            return [];
        }

        // Flattens environment ids from scope errors only and removes repeats; errors with [E1,
        // E2] and [E2, E3] give [E1, E2, E3].
        return Errors.Where(e => e is TenantVariableScopeException)
            .SelectMany(e => (e as TenantVariableScopeException)!.EnvironmentIds.Select(a => a.Value))
            .Distinct()
            .ToList();
    }

    public IReadOnlyList<string> GetOwnerIds()
    {
        if (Errors.IsNullOrEmpty())
        {
            return [];
        }

        // Owner errors of every subclass contribute, each id once.
        return Errors.Where(e => e is TenantVariableOwnerException)
            .Select(e => (e as TenantVariableOwnerException)!.OwnerId)
            .Distinct()
            .ToList();
    }
}
