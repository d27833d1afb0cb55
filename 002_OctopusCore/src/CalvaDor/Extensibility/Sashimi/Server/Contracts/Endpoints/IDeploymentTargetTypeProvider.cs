using Autofac;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// Makes a kind of deployment target known to the server: its type, the API resource and validator
/// of its endpoint, the accounts it takes, its usage figures and the mapper between endpoint and
/// resource.
/// </summary>
public interface IDeploymentTargetTypeProvider
{
    DeploymentTargetType DeploymentTargetType { get; }

    Type ApiType { get; }

    IValidator Validator { get; }

    IEnumerable<AccountType> SupportedAccountTypes { get; }

    /// <summary>
    /// The handler that creates a target of this type from a script's service message; none unless
    /// the type has one.
    /// </summary>
    ICreateTargetServiceMessageHandler? CreateTargetServiceMessageHandler => null;

    /// <summary>
    /// The step that checks the health of a target of this type; none unless the type has its own.
    /// </summary>
    IActionHandler? HealthCheckActionHandlerForTargetType => null;

    /// <summary>
    /// The step that discovers targets of this type; none unless the type has one.
    /// </summary>
    IActionHandler? DiscoveryActionHandlerForTargetType => null;

    /// <summary>
    /// Whether targets of this type can be discovered; by default, when the type has a discovery step.
    /// </summary>
    bool SupportsDiscovery => DiscoveryActionHandlerForTargetType != null;

    IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context);

    IMapEndpoint GetMapper(ILifetimeScope lifetimeScope);
}
