/*
 * Turns a name template into an ephemeral environment name by evaluating it against the variables
 * a release contributes, rejecting empty or unresolved results, replacing characters unsuitable
 * for file names with hyphens, and trimming hyphens and underscores from both ends.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace Octopus.Core.Features.EphemeralEnvironments;

public static class EphemeralEnvironmentNameTemplateEvaluator
{
    public static string Evaluate(string template, Release release)
    {
        if (string.IsNullOrEmpty(template))
            throw new DomainException("Must provide an ephemeral environment name template");

        // Only variables contributed by the release are available, so template expressions
        // referring to anything else stay unresolved and are rejected below.
        var variableCollection = new VariableCollection();
        release.ContributeVariables(variableCollection);

        // Sensitive variables are masked before evaluation so their real values cannot end up in
        // an environment name.
        var name = variableCollection
            .MaskAnySensitiveVariables()
            .ToDictionary()
            .Evaluate(template);

        if (string.IsNullOrEmpty(name))
            throw new Exception(
                "Cannot evaluate ephemeral environment name. Please check your ephemeral environment name template.");

        // Catches expressions left in the output after evaluation, for example a reference to a
        // variable the release does not supply.
        if (name.ContainsAnOctostacheExpression())
            throw new Exception(
                $"An Octostache expression could not be evaluated: `{name}`. Please check your ephemeral environment name template.");

        // Trimming runs after replacement, so "app/feature?" becomes "app-feature-" and then
        // "app-feature".
        return SanitizeEphemeralEnvironmentName(name).Trim('-', '_');
    }

    static string SanitizeEphemeralEnvironmentName(string name) =>
        // https://learn.microsoft.com/en-us/dotnet/standard/io/file-path-formats#:~:text=you%20should%20not%20use%20the%20following%20characters%20in%20a%20file%20name%3A
        // these character are the ones that .NET thinks are bad for a filename
        Regex.Replace(name, "[<>:\"/\\\\|?*{}]", "-");
}
