/*
 * Maps each GitRepositoryAccessCredentialType to the concrete credential-usage resource class for
 * the inherited-class base converter. It reads the type from the Type property of
 * GitCredentialUsageResource, and offers the anonymous class as the default.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources
{
    public class GitCredentialUsageResourceJsonConverter : InheritedClassConverter<GitCredentialUsageResource, GitRepositoryAccessCredentialType>
    {
        /// <summary>
        /// There are four mappings. GitHubApp maps to the GitHub usage class, and Reference maps to
        /// the class that refers to a stored credential.
        /// </summary>
        static readonly IDictionary<GitRepositoryAccessCredentialType, Type> VersionControlCredentialTypeMappings = new Dictionary<GitRepositoryAccessCredentialType, Type>
        {
            { GitRepositoryAccessCredentialType.Anonymous, typeof(AnonymousGitCredentialUsageResource) },
            { GitRepositoryAccessCredentialType.UsernamePassword, typeof(UsernamePasswordGitCredentialUsageResource) },
            { GitRepositoryAccessCredentialType.Reference, typeof(ReferenceGitCredentialUsageResource) },
            { GitRepositoryAccessCredentialType.GitHubApp, typeof(GitHubGitCredentialUsageResource) }
        };

        /// <summary>
        /// The default is the anonymous usage class, not one that carries credentials.
        /// </summary>
        static readonly Type? defaultType = typeof(AnonymousGitCredentialUsageResource);

        protected override IDictionary<GitRepositoryAccessCredentialType, Type> DerivedTypeMappings => VersionControlCredentialTypeMappings;
        protected override string TypeDesignatingPropertyName => nameof(GitCredentialUsageResource.Type);

        protected override Type? DefaultType { get; } = defaultType;
    }
}
