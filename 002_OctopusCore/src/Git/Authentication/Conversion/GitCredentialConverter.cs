/*
 * Base for per-type converters. CanConvert claims exactly one credential type T, and the two
 * explicitly implemented Convert methods check that claim before casting and passing the
 * credential to the subclass's restricted or unrestricted hook. Callers pick the path through the
 * interface they hold the converter by.
 */
using System;
using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public abstract class GitCredentialConverter<T> : IGitCredentialConverter, IUnrestrictedGitCredentialConverter where T : GitRepositoryAccessCredential
{
    protected abstract IRepositoryGitCredential ConvertInternal(T credential);
    protected abstract IRepositoryGitCredential ConvertUnrestrictedInternal(T credential);

    /// <summary>
    /// Uses exact type equality, so a subclass of T is refused. A null credential throws from
    /// GetType.
    /// </summary>
    public bool CanConvert(GitRepositoryAccessCredential credential)
        => credential.GetType() == typeof(T);

    IRepositoryGitCredential IGitCredentialConverter.Convert(GitRepositoryAccessCredential credential)
    {
        EnsureCanConvert(credential);
        return ConvertInternal((T)credential);
    }

    IRepositoryGitCredential IUnrestrictedGitCredentialConverter.Convert(GitRepositoryAccessCredential credential)
    {
        EnsureCanConvert(credential);
        return ConvertUnrestrictedInternal((T)credential);
    }

    /// <summary>
    /// Guards the casts in both Convert methods by turning a type mismatch into an
    /// InvalidOperationException that names both types.
    /// </summary>
    void EnsureCanConvert(GitRepositoryAccessCredential credential)
    {
        if (!CanConvert(credential))
        {
            throw new InvalidOperationException(GetType().FullName + " cannot handle " + credential.GetType().FullName);
        }
    }
}
