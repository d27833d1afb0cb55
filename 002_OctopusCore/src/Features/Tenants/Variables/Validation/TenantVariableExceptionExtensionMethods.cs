/*
 * Builds one readable message per validation error, choosing the wording by the error's concrete
 * type. Template, owner and environment ids are swapped for names through the lookups; a null or
 * empty lookup, or one without the id, leaves the raw id in place. Messages come out in the same
 * order as the errors, and an error of a type not matched below adds no message.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public static class TenantVariableExceptionExtensionMethods
{
    public static string[] BuildExceptionMessages(this TenantVariableValidationResult results,
        IReadOnlyDictionary<string, string>? templatesLookup,
        IReadOnlyDictionary<string, string>? ownersLookup,
        IReadOnlyDictionary<string, string>? environmentsLookup)
    {
        // Null or empty errors give an empty array, not null.
        if (results.Errors.IsNullOrEmpty())
        {
            return [];
        }

        var messages = new List<string>();
        foreach (var ex in results.Errors)
        {
            // None of the matched types derive from one another, so the order of these cases
            // doesn't change which one matches.
            switch (ex)
            {
                case InvalidProjectException projectEx:
                    messages.Add(
                        $"The project value provided for {templatesLookup.GetNameOrId(projectEx.TemplateId.Value)} is invalid as it is not connected to the tenant or does not exist: {ownersLookup.GetNameOrId(projectEx.OwnerId)}");
                    break;
                case InvalidVariableSetException variableSetEx:
                    messages.Add(
                        $"The variableset value provided for {templatesLookup.GetNameOrId(variableSetEx.TemplateId.Value)} is invalid as they are not connected to the project or they do not exist: {variableSetEx.OwnerId}");
                    break;
                case InvalidProjectTemplateException invalidProjectTemplateEx:
                    messages.Add(
                        $"The template provided for {templatesLookup.GetNameOrId(invalidProjectTemplateEx.TemplateId.Value)} is invalid as it is not connected to the project: {ownersLookup.GetNameOrId(invalidProjectTemplateEx.OwnerId)}");
                    break;
                case InvalidVariableSetTemplateException invalidVariableSetTemplateEx:
                    messages.Add(
                        $"The template provided for {templatesLookup.GetNameOrId(invalidVariableSetTemplateEx.TemplateId.Value)} is invalid as it is not connected to the variableset: {ownersLookup.GetNameOrId(invalidVariableSetTemplateEx.OwnerId)}");
                    break;
                case ConflictingPropertiesException conflictingEx:
                    // ConflictingIds are listed as given, with no name lookup.
                    messages.Add(
                        $"An existing variable was found for the tenant variable with template '{templatesLookup.GetNameOrId(conflictingEx.TemplateId.Value)}', but could not be updated. Please check that the provided values match the existing variable values {conflictingEx.ConflictingIds.ToSingleQuotedCommaSeperated()}.");
                    break;
                case InvalidScopeException invalidScopeEx:
                    // Resolves each environment id on this error to its name, keeping the id when
                    // the lookup has no entry.
                    var invalidEnvironments = environmentsLookup.GetEnvironmentsNameOrId(invalidScopeEx);
                    // The verb agrees with the count: more than one id reads 'environments are',
                    // while one or none reads 'environment is'.
                    messages.Add(
                        $"The scope provided for the tenant variable with template '{templatesLookup.GetNameOrId(invalidScopeEx.TemplateId.Value)}' is invalid. Please check that the following {(invalidScopeEx.EnvironmentIds.Count > 1 ? "environments are" : "environment is")} connected to the tenant: ({invalidEnvironments.ToSingleQuotedCommaSeperated()})");
                    break;
                case DuplicateUnscopedVariableException duplicateEx:
                    messages.Add(
                        $"Duplicate unscoped variable found for the variable template '{templatesLookup.GetNameOrId(duplicateEx.TemplateId.Value)}'. Only 1 unscoped variable should be provided per variable template.");
                    break;
                case DuplicateScopeException duplicateScopeEx:
                    // Same name resolution as the invalid-scope case, over this error's
                    // environment ids.
                    var duplicateEnvironments = environmentsLookup.GetEnvironmentsNameOrId(duplicateScopeEx);
                    messages.Add(
                        $"Duplicate environment scope found for the variable template '{templatesLookup.GetNameOrId(duplicateScopeEx.TemplateId.Value)}': ({duplicateEnvironments.ToSingleQuotedCommaSeperated()}). An environment can only be scoped to one tenant variable per variable template.");
                    break;
            }
        }

        return messages.ToArray();
    }

    /// <summary>
    /// A null or empty lookup returns the ids unchanged in their original order; otherwise each id
    /// goes through GetNameOrId.
    /// </summary>
    private static IEnumerable<string> GetEnvironmentsNameOrId(this IReadOnlyDictionary<string, string>? environmentsLookup,
        TenantVariableScopeException ex)
    {
        return environmentsLookup.IsNullOrEmpty()
            ? ex.EnvironmentIds.Select(e => e.Value)
            : ex.EnvironmentIds.Select(e => environmentsLookup.GetNameOrId(e.Value));
    }

    /// <summary>
    /// Returns the name for id, or id itself when the lookup is null, empty or lacks it; for
    /// example, with {A: Alpha}, A gives Alpha and B gives B.
    /// </summary>
    private static string GetNameOrId(this IReadOnlyDictionary<string, string>? lookup, string id)
    {
        return lookup.IsNullOrEmpty() ? id : lookup.GetValueOrDefault(id, id);
    }
}
