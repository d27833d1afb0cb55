/*
 * Defines the result of the Git reference check: a yes-or-no flag, plus a list of error strings
 * that explain a failure.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Whether the reference satisfied the rules, and why not.
/// </summary>
[MessageContract]
public class GitReferenceSatisfiesChannelGitReferenceRulesResponseV1
{
    protected GitReferenceSatisfiesChannelGitReferenceRulesResponseV1()
    {
    }

    public GitReferenceSatisfiesChannelGitReferenceRulesResponseV1(bool satisfiesGitReferenceRules, List<string> errors)
    {
        SatisfiesGitReferenceRules = satisfiesGitReferenceRules;
        Errors = errors;
    }

    [Required]
    public bool SatisfiesGitReferenceRules { get; set; }

    /// <summary>
    /// Starts as an empty list, but the public constructor replaces it with the caller's own list
    /// instance, not a copy.
    /// </summary>
    [Required]
    public List<string> Errors { get; set; } = new();
}
