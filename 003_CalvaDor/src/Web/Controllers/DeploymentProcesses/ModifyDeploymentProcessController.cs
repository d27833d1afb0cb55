/*
 * Updates deployment processes through one older PUT by process id and two project-scoped PUTs
 * that pass commands to the mediator. The older path does the work inline. It loads the stored
 * process, rejects a frozen process or a stale version, and copies the V1 body into a V2 resource.
 * It then lets the shared updater apply and validate the change against the owning project, and
 * writes the result only after validation passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Binders;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class ModifyDeploymentProcessController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator;
    readonly IDocumentStore<Feed, string> feedDocumentStore;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
    readonly IMediator mediator;

    public ModifyDeploymentProcessController(IOctopusQueryExecutor queryExecutor,
                                             ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
                                             DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator,
                                             IDocumentStore<Feed, string> feedDocumentStore,
                                             IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
                                             IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
                                             IMediator mediator)
    {
        this.queryExecutor = queryExecutor;
        this.resourceCreator = resourceCreator;
        this.deploymentProcessUpdaterAndValidator = deploymentProcessUpdaterAndValidator;
        this.feedDocumentStore = feedDocumentStore;
        // The IIndex lookup picks the store registered under the key "Database". This store is
        // used only as the fallback in Modify.
        this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
        this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
        this.mediator = mediator;
    }

    [Obsolete("This endpoint is obsolete and requests should now be made through the project-based routes. e.g /api/projects/Project-1/deploymentprocess")]
    [SwaggerOperation(
        Summary = "Modifies a deployment process",
        Description = "Modifies a deployment process. Only allowed for deployment processes owned by a project (cannot be used to change the deployment process owned by a release).",
        OperationId = "updateDeploymentProcessById")]
    [HttpPut("deploymentprocesses/{id}")]
    public async Task<DeploymentProcessResource> Modify([FromComposite] ModifyDeploymentProcessEnvelope envelope, CancellationToken cancellationToken)
    {
        var processId = new DeploymentProcessDatabaseId(envelope.Id);
        // The current store is tried first and may return null. Only then is the snapshot store
        // asked, and it uses GetAsync rather than GetOrNullAsync, so an id found in neither store
        // gets whatever GetAsync does on a miss.
        var deploymentProcess = await currentDeploymentProcessDocumentStore.GetOrNullAsync(processId, cancellationToken)
                                ?? await snapshotDeploymentProcessDocumentStore.GetAsync(processId, cancellationToken);

        if (deploymentProcess.IsFrozen)
        {
            throw new ProcessIsFrozenException();
        }

        // The body must carry the version that is stored now. For example, stored Version 7
        // against body Version 6 throws, while 7 against 7 continues.
        if (deploymentProcess.Version != envelope.DeploymentProcess.Version)
        {
            throw new ProcessVersionIsOutdatedException();
        }

        // The V1 body is translated into a V2 resource that the shared updater accepts. Only these
        // metadata fields are copied here; the steps are added separately below.
        var deploymentProcessV2 = new DeploymentProcessV2Resource() {
            Id = envelope.DeploymentProcess.Id,
            SpaceId = envelope.DeploymentProcess.SpaceId,
            ProjectId = envelope.DeploymentProcess.ProjectId,
            LastSnapshotId = envelope.DeploymentProcess.LastSnapshotId,
            Version = envelope.DeploymentProcess.Version,
            LastModifiedBy = envelope.DeploymentProcess.LastModifiedBy,
            LastModifiedOn = envelope.DeploymentProcess.LastModifiedOn,
            Links = envelope.DeploymentProcess.Links,
        };

        // Steps are appended in their original order to the collection the new V2 resource
        // provides. An empty step list leaves that collection empty.
        foreach (var step in envelope.DeploymentProcess.Steps)
        {
            deploymentProcessV2.Steps.Add(step);
        }

        // This runs once every step is in place and before validation, so whatever it sets on the
        // V2 resource is seen by the updater.
        ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(deploymentProcessV2, deploymentProcess, feedDocumentStore);

        // The owning project is loaded from the stored process's ProjectId, not from anything in
        // the body.
        var reference = new DatabaseProjectReference(await queryExecutor.LoadRequiredAsync<Project>(deploymentProcess.ProjectId.Value, cancellationToken));
        // This same deploymentProcess object is the one stored and mapped afterwards.
        var validationResult = await deploymentProcessUpdaterAndValidator.UpdateAndValidate(deploymentProcess, deploymentProcessV2, reference, cancellationToken);
        if (!validationResult.IsValid)
        {
            // The full validation result travels in the exception, and the write below is skipped.
            throw new DomainValidationException(validationResult);
        }

        // The process is always written back through the current store, whichever store it was
        // loaded from.
        await currentDeploymentProcessDocumentStore.Update(deploymentProcess, cancellationToken);
        // The response is built from the updated domain object, not echoed back from the request
        // body.
        return resourceCreator.Create(deploymentProcess);
    }

    [Obsolete("Envelope models should not need to exist. Please use a command/request instead.")]
    public class ModifyDeploymentProcessEnvelope
    {
        /// <summary>
        /// The route Id selects the stored process. The body's own Id is only copied onto the V2
        /// resource.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.FromRoute, SwaggerParameter("The ID of the deployment process to update. Example `deploymentprocess-Projects-1`")]
        public string Id { get; set; }
        [FromBody]
        public DeploymentProcessResource DeploymentProcess { get; set; }
    }

    /// <summary>
    /// Project-scoped route. The command goes through mediator.Do, and the process is unwrapped
    /// from the response.
    /// </summary>
    [HttpPut("projects/{projectId}/deploymentprocesses")]
    public async Task<DeploymentProcessResource> ModifyDeploymentProcessInDatabase(ModifyDeploymentProcessInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyDeploymentProcessInDatabaseCommand, ModifyDeploymentProcessInDatabaseResponse>(command, cancellationToken);
        return response.DeploymentProcess;
    }

    /// <summary>
    /// The gitRef variant of the route above, with its own command and response types.
    /// </summary>
    [HttpPut("projects/{projectId}/{gitRef}/deploymentprocesses")]
    public async Task<DeploymentProcessResource> ModifyDeploymentProcessInGit(ModifyDeploymentProcessInGitCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyDeploymentProcessInGitCommand, ModifyDeploymentProcessInGitResponse>(command, cancellationToken);
        return response.DeploymentProcess;
    }
}
