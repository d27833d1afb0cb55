/*
 * Converts Git persistence settings between the stored model and API resources in both directions,
 * for both project settings and platform hub version control settings. Credentials are translated
 * by type-based switches. On the way in, ToRepositoryAccessCredential turns a credential usage
 * resource into a repository access credential and keeps a stored password when the request
 * carries no new one. On the way out, ToProjectGitCredentialResource builds the usage resource and
 * wraps any password as an outbound sensitive value. Conversion state and protected branch
 * settings travel only with project settings, never with platform hub settings.
 */
using System;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.Projects.Mapping;

public static class GitPersistenceSettingsExtensionMethods
{
    /// <summary>
    /// existingCredentials is the credential already stored. It is passed in so that an update
    /// which leaves the password blank keeps the current one.
    /// </summary>
    public static GitPersistenceSettings ToGitPersistenceSettings(this GitPersistenceSettingsResource source, GitRepositoryAccessCredential? existingCredentials = null)
        => new(source.Url,
               ToRepositoryAccessCredential(source.Credentials, existingCredentials),
               source.DefaultBranch,
               source.BasePath)
        {
            ProtectedBranchNamePatterns = source.ProtectedBranchNamePatterns,
            ProtectedDefaultBranch = source.ProtectedDefaultBranch
        };

    /// <summary>
    /// Protected branch settings are not set here, so they stay at whatever the model constructor
    /// gives them.
    /// </summary>
    public static GitPersistenceSettings ToGitPersistenceSettings(this PlatformHubVersionControlSettingsResource source, GitRepositoryAccessCredential? existingCredentials = null)
        => new(source.Url,
               ToRepositoryAccessCredential(source.Credentials, existingCredentials),
               source.DefaultBranch,
               source.BasePath);

    /// <summary>
    /// ConversionState may be null on the model and then stays null on the resource. The protected
    /// patterns are copied into a new list.
    /// </summary>
    public static GitPersistenceSettingsResource ToGitPersistenceSettingsResource(this GitPersistenceSettings source)
        => new()
        {
            Url = source.Url,
            Credentials = ToProjectGitCredentialResource(source.Credentials),
            DefaultBranch = source.DefaultBranch,
            BasePath = source.BasePath,
            ConversionState = source.ConversionState?.ToGitPersistenceSettingsConversionStateResource(),
            ProtectedDefaultBranch = source.ProtectedDefaultBranch,
            ProtectedBranchNamePatterns = source.ProtectedBranchNamePatterns.ToList()
        };

    public static PlatformHubVersionControlSettingsResource ToPlatformHubPersistenceSettingsResource(this GitPersistenceSettings source)
        => new(ToProjectGitCredentialResource(source.Credentials), source.DefaultBranch, source.BasePath)
        {
            Url = source.Url
        };

    /// <summary>
    /// The arms are checked in order. A username/password resource is first paired with a stored
    /// username/password credential, which lets the stored password survive. Without a stored one,
    /// it is accepted only when a new password is supplied. A username/password resource with
    /// neither falls through to the default arm and throws NotSupportedException, as does any type
    /// not listed.
    /// </summary>
    public static GitRepositoryAccessCredential ToRepositoryAccessCredential(this GitCredentialUsageResource source, GitRepositoryAccessCredential? existingCredentials = null)
    {
        return source switch
        {
            GitHubGitCredentialUsageResource resource => new GitHubAppConnectionGitRepositoryAccessCredential(resource.Id.ToGitHubAppConnectionId()),
            ReferenceGitCredentialUsageResource reference => new ReferenceGitRepositoryAccessCredential(reference.Id.ToGitCredentialId()),
            UsernamePasswordGitCredentialUsageResource resource when existingCredentials is UsernamePasswordGitRepositoryAccessCredential existing => GetUsernamePasswordCredentials(resource, existing),
            UsernamePasswordGitCredentialUsageResource resource when !string.IsNullOrEmpty(resource.Password.NewValue) => GetUsernamePasswordCredentials(resource),
            AnonymousGitCredentialUsageResource => new AnonymousGitRepositoryAccessCredential(),
            _ => throw new NotSupportedException($"Could not convert {source.GetType()}")
        };
    }

    /// <summary>
    /// Unlike the inbound switch, this one also handles platform hub reference credentials, mapping
    /// them to their own reference resource type.
    /// </summary>
    static GitCredentialUsageResource ToProjectGitCredentialResource(GitRepositoryAccessCredential source)
    {
        return source switch
        {
            GitHubAppConnectionGitRepositoryAccessCredential credentials => new GitHubGitCredentialUsageResource
            {
                Id = credentials.GitHubAppConnectionId.Value
            },
            ReferenceGitRepositoryAccessCredential referenceCredentials => new ReferenceGitCredentialUsageResource
            {
                Id = referenceCredentials.GitCredentialId.Value
            },
            Model.GitCredentials.PlatformHub.PlatformHubReferenceGitRepositoryAccessCredential platformHubCredentials => new ReferencePlatformHubGitCredentialUsageResource
            {
                Id = platformHubCredentials.GitCredentialId.Value
            },
            UsernamePasswordGitRepositoryAccessCredential credentials => new UsernamePasswordGitCredentialUsageResource
            {
                Username = credentials.Username,
                Password = SensitiveValue.ForOutbound(credentials.Password.Value)
            },
            AnonymousGitRepositoryAccessCredential => new AnonymousGitCredentialUsageResource(),
            _ => throw new NotSupportedException($"Could not convert {source.GetType()} to resource")
        };
    }

    /// <summary>
    /// A non-empty new password always wins. Otherwise the username is taken from the request and
    /// the stored password is reused, so renaming the user without retyping the password keeps the
    /// old password.
    /// </summary>
    static UsernamePasswordGitRepositoryAccessCredential GetUsernamePasswordCredentials(UsernamePasswordGitCredentialUsageResource resource, UsernamePasswordGitRepositoryAccessCredential existingCredentials)
    {
        if (!string.IsNullOrEmpty(resource.Password.NewValue))
            return GetUsernamePasswordCredentials(resource);
        
        return new(username: resource.Username, password: existingCredentials.Password);
    }

    /// <summary>
    /// Both callers check that NewValue is non-empty before reaching this overload.
    /// </summary>
    static UsernamePasswordGitRepositoryAccessCredential GetUsernamePasswordCredentials(UsernamePasswordGitCredentialUsageResource resource)
    {
        return new(username: resource.Username, password: resource.Password.NewValue.ToSensitiveString());
    }
}
