/*
 * Creates deployments and deployment previews inside a query executor supplied by the caller.
 * Top-level and child deployments take the same lifecycle, summary, prompted-variable and
 * additional-variable collaborators. A child deployment also records the parent server task id and
 * an external task id, while a top-level one takes an optional batch id instead. Previews are
 * built from a release and an environment and can include disabled steps; the plural method
 * handles several preview requests for one release in a single call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public interface IDeploymentFactory
{
    /// <summary>
    /// The query executor and the lifecycle, summary and prompted-variable services are passed on
    /// each call, so one implementation works with whichever executor and services the caller
    /// holds. queueTimeExpiry and batchId may be null, and isScheduledDeployment is passed
    /// explicitly rather than inferred.
    /// </summary>
    Task CreateDeployment(IOctopusQueryExecutor queryExecutor,
                          Deployment deployment,
                          User user,
                          DateTimeOffset queueTime,
                          DateTimeOffset? queueTimeExpiry,
                          ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
                          ILifecycleService lifecycleService,
                          IDeploymentSummaryService deploymentSummaryService,
                          IEnumerable<VariableDeclaration> additionalVariables,
                          IPromptedVariableValueProvider promptedVariableValueProvider,
                          bool isScheduledDeployment,
                          string? batchId,
                          CancellationToken cancellationToken);

    /// <summary>
    /// Takes parentServerTaskId first and an ExternalServerTaskId where CreateDeployment takes
    /// batchId. The remaining parameters match CreateDeployment in type and order.
    /// </summary>
    Task CreateChildDeployment(ServerTaskId parentServerTaskId,
                               IOctopusQueryExecutor queryExecutor,
                               Deployment deployment,
                               User user,
                               DateTimeOffset queueTime,
                               DateTimeOffset? queueTimeExpiry,
                               ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
                               ILifecycleService lifecycleService,
                               IDeploymentSummaryService deploymentSummaryService,
                               IEnumerable<VariableDeclaration> additionalVariables,
                               IPromptedVariableValueProvider promptedVariableValueProvider,
                               bool isScheduledDeployment,
                               ExternalServerTaskId externalId,
                               CancellationToken cancellationToken);

    /// <summary>
    /// tenantId and user are nullable, so a preview can be requested without a tenant or a
    /// principal.
    /// </summary>
    Task<DeploymentPreviewResource> CreateDeploymentPreview(IOctopusQueryExecutor queryExecutor,
                                                            ReleaseId releaseId,
                                                            DeploymentEnvironmentId environmentId,
                                                            TenantId? tenantId,
                                                            bool includeDisabledSteps,
                                                            IOctopusPrincipal? user,
                                                            CancellationToken cancellationToken);

    /// <summary>
    /// Returns an array of previews for a set of DeploymentPreviewRequest values against the same
    /// release, all sharing one includeDisabledSteps flag and one user.
    /// </summary>
    Task<DeploymentPreviewResource[]> CreateDeploymentPreviews(IOctopusQueryExecutor queryExecutor,
                                                               ReleaseId releaseId,
                                                               IEnumerable<DeploymentPreviewRequest> previewRequests,
                                                               bool includeDisabledSteps,
                                                               IOctopusPrincipal? user,
                                                               CancellationToken cancellationToken);
}
