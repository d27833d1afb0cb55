/*
 * Sends a credential to the one registered converter that accepts it, keeping separate collections
 * for restricted and unrestricted conversion. Both Convert methods share one lookup, which filters
 * by CanConvert and refuses zero or several matches. Each credential type therefore needs exactly
 * one converter in each collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public class GitRepositoryCredentialConverter : IGitRepositoryCredentialConverter, IUnrestrictedGitRepositoryCredentialConverter
{
    readonly IEnumerable<IGitCredentialConverter> converters;
    readonly IEnumerable<IUnrestrictedGitCredentialConverter> unrestrictedConverters;

    public GitRepositoryCredentialConverter(
        IEnumerable<IGitCredentialConverter> converters,
        IEnumerable<IUnrestrictedGitCredentialConverter> unrestrictedConverters)
    {
        this.converters = converters;
        this.unrestrictedConverters = unrestrictedConverters;
    }

    IRepositoryGitCredential IGitRepositoryCredentialConverter.Convert(GitRepositoryAccessCredential credential)
        => GetConverterForCredential(converters, credential).Convert(credential);

    IRepositoryGitCredential IUnrestrictedGitRepositoryCredentialConverter.Convert(GitRepositoryAccessCredential credential)
        => GetConverterForCredential<IUnrestrictedGitCredentialConverter>(unrestrictedConverters, credential).Convert(credential);

    static T GetConverterForCredential<T>(IEnumerable<T> converters, GitRepositoryAccessCredential credential)
        where T : ICanConvertGitCredential
    {
        // ToArray runs CanConvert on every converter on each call, so the count below reflects all
        // matches, not just the first.
        var matchingConverters = converters.Where(c => c.CanConvert(credential)).ToArray();

        // Example: with converters for anonymous, username/password and reference credentials, a
        // username/password credential matches one converter, which Single returns. A type with no
        // converter, or with two registered, throws InvalidOperationException naming the converter
        // interface and the credential type.
        return matchingConverters.Length switch
        {
            0 => throw new InvalidOperationException($"No {typeof(T).Name} is registered for {credential.GetType()}"),
            > 1 => throw new InvalidOperationException($"Multiple {typeof(T).Name} are registered for {credential.GetType()}"),
            _ => matchingConverters.Single()
        };
    }
}
