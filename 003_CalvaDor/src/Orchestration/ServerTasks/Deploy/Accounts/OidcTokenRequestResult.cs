/*
 * Carries the outcome of one OIDC token request, keyed by the request's key, and writes it to a
 * task log. A result holds a token with verbose details, a warning, or neither, and empty strings
 * mark absence. The extension methods register tokens as sensitive values on the log before
 * writing details as verbose lines and warnings as warnings. That order means the log knows each
 * token is sensitive before any detail line reaches it.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public record OidcTokenRequestResult
{
    public required string Key { get; init; }
    /// <summary>
    /// Defaults to an empty sensitive string rather than null, so HasToken and HasWarningMessage
    /// can read Value without a null check.
    /// </summary>
    public SensitiveString Token { get; init; } = string.Empty.ToSensitiveString();
    public SensitiveString WarningMessage { get; init; } = string.Empty.ToSensitiveString();
    public IReadOnlyList<SensitiveString> VerboseDetails { get; init; } = [];

    public bool HasToken => !string.IsNullOrEmpty(Token.Value);
    public bool HasWarningMessage => !string.IsNullOrEmpty(WarningMessage.Value);

    /// <summary>
    /// Each detail string is wrapped as sensitive and copied into a new array.
    /// </summary>
    public static OidcTokenRequestResult TokenWithDetails(OidcTokenRequest request, string token, IReadOnlyCollection<string> verboseDetails) =>
        new() { Key = request.Key, Token = token.ToSensitiveString(), VerboseDetails = verboseDetails.Select(d => d.ToSensitiveString()).ToArray() };

    public static OidcTokenRequestResult NoneWithWarning(OidcTokenRequest request, string warning) =>
        new() { Key = request.Key, WarningMessage = warning.ToSensitiveString() };
}

public static class OidcTokenRequestResultExtensionMethods
{
    public static void UpdateSensitiveValuesAndWriteLogs(this OidcTokenRequestResult oidcTokenRequestResult, ITaskLog taskLog)
    {
        if (oidcTokenRequestResult.HasToken)
            taskLog.WithSensitiveValue(oidcTokenRequestResult.Token.Value);

        WriteToTaskLog(taskLog, oidcTokenRequestResult);
    }
    
    /// <summary>
    /// Registers every token in the list in one call before writing any result's logs, so no
    /// details are written until all tokens are known as sensitive.
    /// </summary>
    public static void UpdateSensitiveValuesAndWriteLogs(this IReadOnlyList<OidcTokenRequestResult> oidcTokenContributionResults, ITaskLog taskLog)
    {
        UpdateTaskLogSensitiveValues(taskLog, oidcTokenContributionResults);
        foreach (var oidcTokenRequestResult in oidcTokenContributionResults)
            WriteToTaskLog(taskLog, oidcTokenRequestResult);
    }
    
    static void WriteToTaskLog(ITaskLog taskLog, OidcTokenRequestResult oidcTokenRequestResult)
    {
        foreach (var detail in oidcTokenRequestResult.VerboseDetails)
            taskLog.Verbose(detail.Value);

        if (oidcTokenRequestResult.HasWarningMessage)
            taskLog.Warn(oidcTokenRequestResult.WarningMessage.Value);
    }

    /// <summary>
    /// Results without a token are skipped; an empty list yields an empty array, which is still
    /// passed to the log.
    /// </summary>
    static void UpdateTaskLogSensitiveValues(ITaskLog taskLog, IReadOnlyCollection<OidcTokenRequestResult> oidcTokenContributionResults)
    {
        var sensitiveValues = oidcTokenContributionResults
            .Where(t => t.HasToken)
            .Select(t => t.Token.Value)
            .ToArray();
        
        taskLog.WithSensitiveValues(sensitiveValues);
    }
}
