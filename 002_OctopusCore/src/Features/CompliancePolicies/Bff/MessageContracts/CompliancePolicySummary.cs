/*
 * Carries one compliance policy's name, Git ref, slug, description and warning as a message
 * contract, and works out an Id from the ref and slug.
 */
using JetBrains.Annotations;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public class CompliancePolicySummary(string name, string gitRef, string slug, string description, CompliancePolicySummaryWarning warning)
{
    /// <summary>
    /// Id has no setter and is rebuilt from GitRef and Slug on every read, so changing either
    /// property changes Id.
    /// </summary>
    public string Id => new CompliancePolicyIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; } = name;
    public string GitRef { get; set; } = gitRef;
    public string Slug { get; set; } = slug;
    public string Description { get; set; } = description;
    public CompliancePolicySummaryWarning Warning { get; set; } = warning;
}
