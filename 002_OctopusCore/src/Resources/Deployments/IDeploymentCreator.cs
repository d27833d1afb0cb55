/*
 * Declares how a Deployment is created from a DeploymentResource, running queries through a
 * caller-supplied executor that acts as a principal. Callers choose plain creation, creation under
 * a parent server task, or creation that overrides deployment freezes.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Resources.Deployments;

public interface IDeploymentCreator
{
    /// <summary>
    /// additionalVariables and batchId default to null, so callers may leave them out.
    /// </summary>
    public Task<Deployment> CreateDeployment(DeploymentResource resource, IOctopusQueryExecutor executorAsPrincipal, CancellationToken cancellationToken, IEnumerable<VariableDeclaration> additionalVariables = null, string? batchId = null);
    /// <summary>
    /// Unlike the other two methods, this one takes the queue time, the scheduled flag, the user
    /// and the prompted-variable provider explicitly, and externalId is optional.
    /// </summary>
    public Task<Deployment> CreateChildDeployment(ServerTaskId parentServerTaskId, DeploymentResource resource, System.DateTimeOffset queueTime, bool isScheduledDeployment, IOctopusQueryExecutor executorAsPrincipal, User user, IPromptedVariableValueProvider promptedVariableValueProvider, CancellationToken cancellationToken, IEnumerable<VariableDeclaration> additionalVariables = null, ExternalServerTaskId externalId = null);
    /// <summary>
    /// Adds the freeze ids being overridden and a reason string to the usual inputs.
    /// </summary>
    public Task<Deployment> CreateDeploymentOverridingFreezes(DeploymentResource resource, IReadOnlyCollection<DeploymentFreezeId> freezeIds, string reason, IOctopusQueryExecutor executorAsPrincipal, CancellationToken cancellationToken, IEnumerable<VariableDeclaration> additionalVariables = null, string? batchId = null);
}
