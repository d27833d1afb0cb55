/*
 * Maps each GitCredentialType to the concrete details resource class that the inherited-class base
 * converter should use. It reads the type from the Type property.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Resources;

public class GitCredentialDetailsResourceJsonConverter : InheritedClassConverter<GitCredentialDetailsResource, GitCredentialType>
{
    /// <summary>
    /// Only UsernamePassword is mapped here. Adding a credential type needs a new entry.
    /// </summary>
    static readonly IDictionary<GitCredentialType, Type> GitCredentialDetailsTypeMappings = new Dictionary<GitCredentialType, Type>
    {
        { GitCredentialType.UsernamePassword, typeof(UsernamePasswordGitCredentialDetailsResource) }
    };

    /// <summary>
    /// UsernamePassword details are also the default type given to the base converter.
    /// </summary>
    static readonly Type? defaultType = typeof(UsernamePasswordGitCredentialDetailsResource);

    protected override IDictionary<GitCredentialType, Type> DerivedTypeMappings => GitCredentialDetailsTypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(GitCredentialDetailsResource.Type);

    protected override Type? DefaultType { get; } = defaultType;
}
