using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

/// <summary>
/// Turns repository urls into the credentials needed to reach them, for use before git resources
/// are fetched.
/// </summary>
public interface IResolvedGitCredentialsReadModel
{
    /// <summary>
    /// Resolve all git credentials required for these repository urls, taking VCS references (Project|Library Set|Built-in, Git Hubt|Bitbucket|etc)
    /// into account.
    /// </summary>
    /// <param name="repositoryUrls">The urls to resolve ccredentails for.</param>
    Task<IReadOnlyCollection<GitCredentialReadModel>> ResolveGitCredentials(IReadOnlyCollection<Uri> repositoryUrls, CancellationToken cancellationToken);
}
