/*
 * Describes one git repository that an action depends on: its URI, the file path filters and which
 * credential or GitHub connection to use. Credential secrets themselves are not held here. All
 * values are fixed at construction, and the dependency is treated as primary when it has no name.
 */
using System.Linq;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace CalvaDor.ExecutionsV2.Model.Process
{
    /// <summary>
    /// It does not contain git credentials or authentication details, they are tokenized and loaded from elsewhere.
    /// </summary>
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionGitDependency(
        string name,
        string repositoryUri,
        string[] filePathFilters,
        string stepPackageInputsReferenceId,
        GitCredentialId gitCredentialId,
        GitHubAppConnectionId gitHubConnectionId,
        ExecutionGitCredentialType gitCredentialType
    )
    {
        public string Name { get; private set; } = name;

        public string RepositoryUri { get; private set; } = repositoryUri;

        /// <summary>
        /// The array is stored as passed, not copied, so the caller and this object share the same
        /// instance.
        /// </summary>
        public string[] FilePathFilters { get; private set; } = filePathFilters;

        public string? StepPackageInputsReferenceId { get; private set; } = stepPackageInputsReferenceId;

        public GitCredentialId GitCredentialId { get; private set; } = gitCredentialId;

        public GitHubAppConnectionId GitHubConnectionId { get; private set; } = gitHubConnectionId;

        public ExecutionGitCredentialType GitCredentialType { get; private set; } = gitCredentialType;

        /// <summary>
        /// A null or empty Name marks the primary dependency. For example, "" gives true, but " "
        /// gives false because whitespace is not treated as empty.
        /// </summary>
        public bool IsPrimaryDependency => string.IsNullOrEmpty(Name);
    }
}
