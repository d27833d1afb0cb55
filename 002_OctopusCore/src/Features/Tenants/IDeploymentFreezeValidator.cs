using Octopus.Core.Model.DeploymentFreezes;

namespace Octopus.Core.Features.Tenants;

/// <summary>
/// Checks only the optional project and environment scopes of a freeze and reports a bad one by
/// throwing.
/// </summary>
public interface IDeploymentFreezeValidator
{
    /// <summary>
    /// Validates optional project/environment scopes via DeploymentFreezeScopeValidator.
    /// </summary>
    /// <exception cref="UnknownProjectForDeploymentFreezeException"></exception>
    /// <exception cref="UnknownEnvironmentForDeploymentFreezeException"></exception>
    void ValidateScopes(DeploymentFreeze freeze);
}
