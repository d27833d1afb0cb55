/*
 * An immutable record that says whether git credentials are limited to an allow-list of URLs. It
 * can be built only through its two factories or JSON deserialisation, because the constructor is
 * private. An enabled setting always starts with a non-empty list, and a disabled one has an empty
 * list.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.GitCredentials;

public record GitCredentialAllowListSettings : IDeepCloneable<GitCredentialAllowListSettings>
{
    public static GitCredentialAllowListSettings CreateEnabled(string[] urlAllowList)
    {
        // An empty list is rejected, so an enabled setting built here always has at least one URL.
        if (urlAllowList.Length == 0)
        {
            throw new DomainException("Url allow list cannot be empty.");
        }

        // The list is copied, so later changes to the caller's array do not reach the settings.
        return new GitCredentialAllowListSettings(true, urlAllowList.ToArray());
    }

    public static GitCredentialAllowListSettings CreateDisabled()
    {
        return new GitCredentialAllowListSettings(false, Array.Empty<string>());
    }

    [JsonConstructor]
    GitCredentialAllowListSettings(bool enabled, string[] urlAllowList)
    {
        Enabled = enabled;
        UrlAllowList = urlAllowList;
    }

    public bool Enabled { get; private init; }

    public string[] UrlAllowList { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// A with-expression copies only the array reference, so the list is copied explicitly to keep
    /// the clone independent.
    /// </summary>
    public GitCredentialAllowListSettings DeepClone() => this with
    {
        UrlAllowList = UrlAllowList.ToArray(),
        Enabled = Enabled
    };
}
