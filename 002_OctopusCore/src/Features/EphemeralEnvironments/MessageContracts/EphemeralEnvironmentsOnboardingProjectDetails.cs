/*
 * Describes a project's Git runbook usage and default branch, with all values settable after
 * construction.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentsOnboardingProjectDetails
{
    /// <summary>
    /// The hasGitRunbooks argument is stored as GitRunbooks, and a null defaultBranchIsProtected is
    /// kept as null rather than mapped to false.
    /// </summary>
    public EphemeralEnvironmentsOnboardingProjectDetails(bool hasGitRunbooks, string defaultBranch, bool? defaultBranchIsProtected)
    {
        GitRunbooks = hasGitRunbooks;
        DefaultBranch = defaultBranch;
        DefaultBranchIsProtected = defaultBranchIsProtected;
    }
    
    public bool GitRunbooks { get; set; }
    public string? DefaultBranch { get; set; }
    public bool? DefaultBranchIsProtected { get; set; }
}
