/*
 * Response objects for the policy list. A summary describes either a parsed policy, with its lint
 * warning and published or active version details, or a file that failed to parse, which has only
 * a name, reference, slug and parse error. The warning type pairs a short message with longer
 * details.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;

public class CompliancePolicySummaryResource(
    string name,
    string gitRef,
    string slug,
    string description,
    CompliancePolicySummaryWarning? warning,
    string? lastPublishedVersion,
    DateTimeOffset? lastPublishedDate,
    string? activeVersion,
    string? oclError = null)
{
    /// <summary>
    /// Used for files that failed to parse: name and slug are the same value, and the description
    /// is null despite its non-nullable type. The warning and every version field are also left
    /// null.
    /// </summary>
    public static CompliancePolicySummaryResource WithOclError(string name, string gitRef, string slug, string oclError)
    {
        return new CompliancePolicySummaryResource(name, gitRef, slug, null!, null, null, null, null, oclError);
    }

    /// <summary>
    /// Rebuilt from GitRef and Slug on each read, including for error summaries, whose slug is a
    /// file name.
    /// </summary>
    public string Id  => new CompliancePolicyIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; } = name;
    public string GitRef { get; set; } = gitRef;
    public string Slug { get; set; } = slug;
    public string Description { get; set; } = description;
    public CompliancePolicySummaryWarning? Warning { get; set; } = warning;
    public string? LastPublishedVersion { get; set; } = lastPublishedVersion;
    public DateTimeOffset? LastPublishedDate { get; set; } = lastPublishedDate;
    public string? ActiveVersion { get; set; } = activeVersion;
    /// <summary>
    /// Null for every summary built from a parsed policy. It is set only through WithOclError.
    /// </summary>
    public string? OclError { get; set; } = oclError;
}

/// <summary>
/// Message is the short headline. Details holds the joined violation messages.
/// </summary>
public class CompliancePolicySummaryWarning(string message, string details)
{
    public string Message { get; set; } = message;
    public string Details { get; set; } = details;
}
