/*
 * Reads and writes GitCredentialDetails as JSON, picking the concrete class from the "Type"
 * property value. Only UsernamePassword is mapped, and the default type is that same class.
 */
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Model.GitCredentials;

public class GitCredentialDetailsJsonConverter : InheritedClassConverter<GitCredentialDetails, GitCredentialType>
{
    /// <summary>
    /// A new details subclass must be added here, or its "Type" value will not map to its class
    /// when reading JSON.
    /// </summary>
    static readonly IDictionary<GitCredentialType, Type> GitCredentialTypeMappings = new Dictionary<GitCredentialType, Type>
    {
        { GitCredentialType.UsernamePassword, typeof(UsernamePasswordGitCredentialDetails) }
    };
    static readonly Type defaultType = typeof(UsernamePasswordGitCredentialDetails);

    protected override IDictionary<GitCredentialType, Type> DerivedTypeMappings => GitCredentialTypeMappings;
    protected override string TypeDesignatingPropertyName => "Type";
    protected override Type DefaultType { get; } = defaultType;
}
