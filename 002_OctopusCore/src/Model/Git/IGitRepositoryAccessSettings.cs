/*
 * Pairs a read-only repository URL with credentials that callers may replace.
 */
using Octopus.Core.Model.GitCredentials;

namespace Octopus.Core.Model.Git
{
    public interface IGitRepositoryAccessSettings
    {
        string Url { get; }
        GitRepositoryAccessCredential Credentials { get; set; }
    }
}
