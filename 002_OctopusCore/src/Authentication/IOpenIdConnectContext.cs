/*
 * Describes what an OpenID Connect request concerns: the optional space, project, project group,
 * environment, tenant, target, runbook and execution type, a context type name, evaluated custom
 * claims, and three separate sets of subject keys (allowed, default and requested).
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.Authentication;

public interface IOpenIdConnectContext
{
    IEnumerable<string> AllowedSubjectKeys { get; }
    IEnumerable<string> DefaultSubjectKeys { get; }
    IEnumerable<string> RequestedSubjectKeys { get; }
    /// <summary>
    /// Every scope entity is nullable, so readers must handle a context that involves only some of
    /// them.
    /// </summary>
    Space? Space { get; }
    Project? Project { get; }
    ProjectGroup? ProjectGroup { get; }
    DeploymentEnvironmentBase? Environment { get; }
    Tenant? Tenant { get; }
    DeploymentTarget? DeploymentTarget { get; }
    ExecutionType? TypeOfExecution { get; }
    Runbook? Runbook { get; }
    string ContextType { get; }
    Dictionary<string, string> EvaluatedCustomClaims { get; }
}
