/*
 * Reads and writes GitHub issue tracker settings through the extension configuration store. It
 * keeps a base URL, a username, a password and a release note prefix, each with its own getter and
 * setter.
 */
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    interface IGitHubConfigurationStore : IExtensionConfigurationStore<GitHubConfiguration>
    {
        string GetBaseUrl();

        void SetBaseUrl(string baseUrl);

        string GetUsername();

        void SetUsername(string username);

        SensitiveString GetPassword();

        void SetPassword(SensitiveString password);

        string GetReleaseNotePrefix();

        void SetReleaseNotePrefix(string releaseNotePrefix);
    }
}
