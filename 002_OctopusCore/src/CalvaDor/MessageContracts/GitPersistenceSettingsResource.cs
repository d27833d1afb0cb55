using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A project whose configuration is kept in a Git repository: the repository, the credentials to
/// reach it, its default branch, the path in it and which branches are protected.
/// </summary>
public class GitPersistenceSettingsResource : PersistenceSettingsResource
{
    public string Url { get; set; } = default!;

    public GitCredentialUsageResource Credentials { get; set; } = default!;

    public GitBranch DefaultBranch { get; set; } = default!;

    public GitBasePath BasePath { get; set; } = default!;

    public GitPersistenceSettingsConversionStateResource? ConversionState { get; set; }

    public bool ProtectedDefaultBranch { get; set; }

    public List<BranchNamePattern> ProtectedBranchNamePatterns { get; set; } = new();
}
