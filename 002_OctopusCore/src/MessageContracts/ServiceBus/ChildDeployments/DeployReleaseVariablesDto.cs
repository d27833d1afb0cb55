using Octopus.Data.Model;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// What a deploy release step asks for: the project and release version to deploy, the variables
/// to inject into the child deployment (sensitive values kept wrapped), and the deployment
/// condition (Always, IfNotCurrentVersion or IfNewer).
/// </summary>
public record DeployReleaseVariablesDto(string ProjectId, string PackageVersion, IReadOnlyDictionary<string, SensitiveString> VariablesToInject, string DeploymentCondition);
