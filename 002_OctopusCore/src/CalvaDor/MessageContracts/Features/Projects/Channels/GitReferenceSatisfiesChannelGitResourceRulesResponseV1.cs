/*
 * Defines the result of the Git resource rule check, shaped like the reference-rules result: a
 * SatisfiesGitResourceRules flag and a list of error strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Whether the reference satisfied the rule, and why not.
/// </summary>
[MessageContract]
public class GitReferenceSatisfiesChannelGitResourceRulesResponseV1
{
    protected GitReferenceSatisfiesChannelGitResourceRulesResponseV1()
    {
    }

    public GitReferenceSatisfiesChannelGitResourceRulesResponseV1(bool satisfiesGitResourceRules, List<string> errors)
    {
        SatisfiesGitResourceRules = satisfiesGitResourceRules;
        Errors = errors;
    }

    [Required]
    public bool SatisfiesGitResourceRules { get; set; }

    /// <summary>
    /// An empty list until the constructor puts the caller's list in its place.
    /// </summary>
    [Required]
    public List<string> Errors { get; set; } = new();
}
