/*
 * Checks user-supplied values for prompted variables against a collection of declarations,
 * filtered by a scope specification, and maps each accepted key to its declaration's Id. A key may
 * be either a declaration's name or its Id. ParseVariables first drops keys that match known
 * variables which are out of scope or not prompted. It then fails if any remaining key is unknown,
 * if a required prompted variable with no default value was not supplied, or if a supplied name is
 * shared by several in-scope prompted declarations. The key sets are computed properties, so each
 * access re-runs the scope checks over the whole collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public class VariableParser
{
    readonly TagTesterFactory tagTesterFactory;
    readonly ScopeSpecification scope;
    readonly VariableCollection variableCollection;

    public VariableParser(VariableCollection variableCollection, ScopeSpecification scope, TagTesterFactory tagTesterFactory)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
        this.variableCollection = variableCollection ?? throw new ArgumentNullException(nameof(variableCollection));
    }

    /// <summary>
    /// Every name and Id in the collection, regardless of scope or whether it is prompted.
    /// </summary>
    IEnumerable<string> ValidVariableKeys
        => variableCollection.Select(v => v.Name)
                             .Union(variableCollection.Select(v => v.Id))
                             .Distinct();

    /// <summary>
    /// Prompted declarations whose scope does not exclude the given scope specification.
    /// </summary>
    IEnumerable<VariableDeclaration> InScopePromptedVariableDeclarations
        => variableCollection.Where(v => v.IsPrompted && !new ScopeScenario(v.Scope).Excludes(scope, tagTesterFactory));

    IEnumerable<string> InScopePromptedVariableKeys
        => InScopePromptedVariableDeclarations.Select(x => x.Name).Union(InScopePromptedVariableDeclarations.Select(x => x.Id));

    public VariableResult ParseVariables(IReadOnlyDictionary<string, string> variables)
    {
        // For example, with an in-scope prompted "A" and a non-prompted "B", input keys {A, B, C}
        // leave {A, C}: B is silently dropped and C is then reported as not found.
        var names = RemoveOutOfScopeVariables(variables);

        if (NotFound(names).Any()
            || NotProvided(names).Any()
            || DuplicateMatchingDeclarations(names).Any())
        {
            return VariableResult.Fail(AssembledFailMessage(names));
        }

        // Each key maps to the Id of the first in-scope prompted declaration matching by Id or
        // name. Keys given by Id therefore pass through unchanged, while names are translated to
        // Ids.
        var resolvedKeyValues = names.ToDictionary(k =>
                                                       InScopePromptedVariableDeclarations.First(d => d.Id == k || d.Name == k).Id,
                                                   k => variables[k]);

        return VariableResult.Success(resolvedKeyValues);
    }

    IEnumerable<string> NotFound(IEnumerable<string> keys)
    {
        return keys.Except(InScopePromptedVariableKeys);
    }

    /// <summary>
    /// Reports by name each required prompted variable that has no stored value and was supplied
    /// under neither its Id nor its name.
    /// </summary>
    IEnumerable<string> NotProvided(string[] keys)
    {
        return InScopePromptedVariableDeclarations.Where(v => v.Prompt.Required
                                                              && v.Value.IsNullOrEmpty()
                                                              && !keys.Contains(v.Id)
                                                              && !keys.Contains(v.Name))
                                                  .Select(v => v.Name);
    }

    /// <summary>
    /// Only keys given by name are flagged, because grouping is by name. Supplying the Id of one of
    /// the clashing declarations avoids the error.
    /// </summary>
    IEnumerable<string> DuplicateMatchingDeclarations(IEnumerable<string> keys)
    {
        var multipleDeclarations = InScopePromptedVariableDeclarations
                                   .GroupBy(d => d.Name)
                                   .Where(g => g.Count() > 1)
                                   .Select(g => g.Key);

        return keys.Where(k => multipleDeclarations.Contains(k));
    }

    string[] RemoveOutOfScopeVariables(IReadOnlyDictionary<string, string> variables)
    {
        // Removes keys that are known variables but not in-scope prompted ones; unknown keys are
        // kept so NotFound can report them.
        return variables.Keys
                        .Except(ValidVariableKeys.Except(InScopePromptedVariableKeys))
                        .ToArray();
    }

    /// <summary>
    /// Re-runs all three checks so the message lists every problem at once, returning an empty
    /// string when none apply. The not-provided line gets a " - " prefix when it follows a
    /// not-found line, and each section ends with a newline.
    /// </summary>
    string AssembledFailMessage(string[] names)
    {
        var notFound = NotFound(names).ToArray();
        var notProvided = NotProvided(names).ToArray();
        var multipleEntries = DuplicateMatchingDeclarations(names).ToArray();

        if (notFound.None() && notProvided.None() && multipleEntries.None())
            return string.Empty;

        var message = new StringBuilder();
        if (notFound.Any())
        {
            message.Append($"Could not find the following variables: {notFound.ReadableJoin(",")}{Environment.NewLine}");
        }

        if (notProvided.Any())
        {
            var notProvidedMessage = $"Please provide a value for the following variables: {notProvided.ReadableJoin(",")}";
            message.Append($"{(notFound.Any() ? $" - {notProvidedMessage}" : notProvidedMessage)}{Environment.NewLine}");
        }

        if (multipleEntries.Any())
        {
            message.Append($"Multiple entries found for the following variables: {multipleEntries.ReadableJoin(",")}. Please use the id to specify these variables instead.{Environment.NewLine}");
        }

        return message.ToString();
    }
}
