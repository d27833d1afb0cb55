/*
 * Carries one server task log message as a category, a message template and its arguments.
 * Verbose, Info and Error fix the category, and Log accepts any category.
 */
using Octopus.Diagnostics;

namespace Octopus.Core.Model.CompliancePolicies;

public class EvaluatedPolicyServerTaskLogEntry
{
    public LogCategory Category { get; }
    public string Template { get; }
    public object[] Arguments { get; }

    EvaluatedPolicyServerTaskLogEntry(LogCategory category, string template, object[] arguments)
    {
        Category = category;
        Template = template;
        Arguments = arguments;
    }

    /// <summary>
    /// Calling any of these factories with only a template leaves Arguments as an empty array
    /// rather than null, because params supplies one.
    /// </summary>
    public static EvaluatedPolicyServerTaskLogEntry Verbose(string template, params object[] arguments) =>
        new(LogCategory.Verbose, template, arguments);

    public static EvaluatedPolicyServerTaskLogEntry Info(string template, params object[] arguments) =>
        new(LogCategory.Info, template, arguments);

    public static EvaluatedPolicyServerTaskLogEntry Error(string template, params object[] arguments) =>
        new(LogCategory.Error, template, arguments);

    public static EvaluatedPolicyServerTaskLogEntry Log(LogCategory category,
        string template, params object[] arguments) => new(category, template, arguments);
}
