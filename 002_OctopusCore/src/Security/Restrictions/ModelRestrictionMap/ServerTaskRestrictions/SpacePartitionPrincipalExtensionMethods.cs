/*
 * Shorthand permission checks on a space principal, each building a When/Using chain and ending in
 * CheckIfIsAuthorized to return a plain bool. Environment checks come in pairs taking either an
 * environment id or a loaded environment, with the same chain for each.
 */
#nullable enable
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

public static class SpacePartitionPrincipalExtensionMethods
{
    /// <summary>
    /// True when the principal holds EnvironmentView for that one environment.
    /// </summary>
    public static bool HasEnvironmentView(this ISpacePartitionPrincipal principal, DeploymentEnvironmentId environmentId) 
        => principal
            .When
            .Using(Permission.EnvironmentView)
            .ForEnvironment(environmentId)
            .CheckIfIsAuthorized();

    public static bool HasEnvironmentView(this ISpacePartitionPrincipal principal, StaticDeploymentEnvironment environment) 
        => principal
            .When
            .Using(Permission.EnvironmentView)
            .ForEnvironment(environment)
            .CheckIfIsAuthorized();

    /// <summary>
    /// MachineEdit for the environment; the chain differs from the EnvironmentView check only by
    /// the ForAnyTenant step.
    /// </summary>
    public static bool HasMachineEdit(this ISpacePartitionPrincipal principal, DeploymentEnvironmentId environmentId) 
        => principal
            .When
            .Using(Permission.MachineEdit)
            .ForEnvironment(environmentId)
            .ForAnyTenant()
            .CheckIfIsAuthorized();
    
    public static bool HasMachineEdit(this ISpacePartitionPrincipal principal, StaticDeploymentEnvironment environment) 
        => principal
            .When
            .Using(Permission.MachineEdit)
            .ForEnvironment(environment)
            .ForAnyTenant()
            .CheckIfIsAuthorized();

    /// <summary>
    /// WorkerEdit goes through UsingUnscopablePermission, so no environment or tenant is supplied
    /// to the check.
    /// </summary>
    public static bool HasWorkerEdit(this ISpacePartitionPrincipal principal) 
        => principal
            .When
            .UsingUnscopablePermission(Permission.WorkerEdit)
            .CheckIfIsAuthorized();

    /// <summary>
    /// This checks ProcessView in any scope, since ProcessView is scoped by project.
    /// </summary>
    public static bool HasProcessView(this ISpacePartitionPrincipal principal)
        => principal
            .When
            .Using(Permission.ProcessView)
            .ForAnyScope()
            .CheckIfIsAuthorized();
}
