/*
 * Records a manifest that was applied to a Kubernetes cluster so it can be inspected later. The
 * handler first parses and processes the raw manifest. A failure there is logged and reported as
 * UnableToParseManifest, and nothing is stored. On success it allocates an id, builds a deployment
 * or runbook-run manifest document that includes the machine's name, and adds it to the document
 * store. Only then does it write the processed YAML as an encrypted attachment under that
 * document's attachment key. A failure while writing the attachment is logged and rethrown after
 * the document has already been added.
 */
using System.Text;
using Octopus.Core.Features.Kubernetes.ManifestSanitizers;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection;

public class PersistAppliedResourceManifestCommandHandler : IHandleCommand<PersistAppliedResourceManifestCommand, PersistAppliedResourceManifestResponse>
{
    /// <summary>
    /// Shared by the log entry and the wrapping exception so both carry the same text.
    /// </summary>
    const string FailedToStoreErrorMessage = "Failed to store Kubernetes resource manifest contents";
    private readonly IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
    private readonly IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore;
    private readonly ILogger logger;
    private readonly IDocumentStore<KubernetesResourceManifest, CalvaDor.MessageContracts.Features.Kubernetes.KubernetesResourceManifestId> resourceManifestDocumentStore;
    private readonly IEncryptedAttachmentStore attachmentStore;
    /// <summary>
    /// Turns the raw manifest text into resource details plus the parsed YAML tree that is later
    /// serialized as the stored content.
    /// </summary>
    private readonly AppliedManifestProcessor appliedManifestProcessor;

    public PersistAppliedResourceManifestCommandHandler(
        ILogger logger,
        IDocumentStore<KubernetesResourceManifest, CalvaDor.MessageContracts.Features.Kubernetes.KubernetesResourceManifestId> manifestDocumentStore,
        IEncryptedAttachmentStore attachmentStore,
        AppliedManifestProcessor appliedManifestProcessor,
        IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
        IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore
        )
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.workerDocumentStore = workerDocumentStore;
        this.logger = logger;
        resourceManifestDocumentStore = manifestDocumentStore;
        this.attachmentStore = attachmentStore;
        this.appliedManifestProcessor = appliedManifestProcessor;
    }

    public async Task<PersistAppliedResourceManifestResponse> Handle(PersistAppliedResourceManifestCommand command, CancellationToken cancellationToken)
    {
        // Declared outside the try so the values assigned inside it remain usable after the catch
        // block.
        YamlMappingNode parsedManifest;
        KubernetesResourceDetails resourceDetails;
        try
        {
            (resourceDetails, parsedManifest) = appliedManifestProcessor.ParseAndProcessManifest(command.Manifest,
                command.KubernetesNamespace, command.ProjectId, command.EnvironmentId, command.TenantId);
        }
        catch (Exception e)
        {
            // Any exception from parsing or processing ends here, not just YAML syntax errors, and
            // becomes a warning plus a result code rather than a thrown error.
            logger.Warning(e, "Error parsing manifest, resource will not be available for inspection");

            return new PersistAppliedResourceManifestResponse(PersistAppliedResourceManifestResponseResultEnum.UnableToParseManifest);
        }

        // This call sits outside the try, so failures in id allocation, machine lookup or Add
        // propagate unwrapped and before any content is written.
        var resourceManifest = await CreateManifestDocument(resourceDetails, command, cancellationToken);
        try
        {
            // Serializes the processed tree rather than command.Manifest, so whatever
            // ParseAndProcessManifest changed is what gets stored.
            var serializedManifest = YamlSerializers.ObservabilityYamlSerializer().Serialize(parsedManifest);

            // The key is derived from the document just created, which ties the attachment to its
            // id; the text is stored as UTF-8 bytes.
            await attachmentStore.PutAsync(resourceManifest.GetAttachmentReference().Key, new MemoryStream(Encoding.UTF8.GetBytes(serializedManifest)), cancellationToken);
        }
        catch (Exception e)
        {
            logger.Error(e, FailedToStoreErrorMessage);
            // Wrapped and rethrown so the caller sees a failure instead of Recorded; the document
            // added earlier is not removed here.
            throw new Exception(FailedToStoreErrorMessage, e);
        }

        return new PersistAppliedResourceManifestResponse(PersistAppliedResourceManifestResponseResultEnum.Recorded);
    }

    /// <summary>
    /// Allocates an id and picks the concrete manifest type from the command's runtime type. It
    /// then stores the document and returns it so the caller can derive the attachment key from it.
    /// </summary>
    async Task<KubernetesResourceManifest> CreateManifestDocument(KubernetesResourceDetails resourceDetails, PersistAppliedResourceManifestCommand command, CancellationToken ct)
    {
        var id = await resourceManifestDocumentStore.AllocateId(ct);

        // Both arms pass the same shared fields and differ only in the final id, which comes from
        // the subtype. Any other command subtype throws ArgumentOutOfRangeException, and by that
        // point an id has already been allocated.
        KubernetesResourceManifest resourceManifest = command switch
        {
            CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection.PersistDeploymentAppliedResourceManifestCommand deploymentCommand =>
                new DeploymentKubernetesResourceManifest(
                    id,
                    resourceDetails.Name,
                    command.SpaceId,
                    command.ProjectId,
                    command.EnvironmentId,
                    command.TenantId,
                    command.MachineId,
                    await LoadMachineName(command.MachineId, ct),
                    command.DeploymentActionId,
                    resourceDetails.Namespace.ToKubernetesNamespace(),
                    new KubernetesGroupVersionKind(resourceDetails.Group, resourceDetails.Version, resourceDetails.Kind),
                    deploymentCommand.DeploymentId),
            CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection.PersistRunbookRunAppliedResourceManifestCommand runbookCommand =>
                new RunbookRunKubernetesResourceManifest(
                    id,
                    resourceDetails.Name,
                    command.SpaceId,
                    command.ProjectId,
                    command.EnvironmentId,
                    command.TenantId,
                    command.MachineId,
                    await LoadMachineName(command.MachineId, ct),
                    command.DeploymentActionId,
                    resourceDetails.Namespace.ToKubernetesNamespace(),
                    new KubernetesGroupVersionKind(resourceDetails.Group, resourceDetails.Version, resourceDetails.Kind),
                    runbookCommand.RunbookRunId),
            _ => throw new ArgumentOutOfRangeException(nameof(command), command, null)
        };

        await resourceManifestDocumentStore.Add(resourceManifest, ct);
        
        return resourceManifest;
    }

    /// <summary>
    /// Looks the id up as a deployment target first, then as a worker, and falls back to the
    /// literal "&lt;unknown machine&gt;" if neither yields a name. For example, an id found only
    /// among workers costs two lookups.
    /// </summary>
    async Task<string> LoadMachineName(CalvaDor.MessageContracts.Features.Machines.MachineId machineId, CancellationToken ct)
    {
        var machineName = (await deploymentTargetDocumentStore.GetOrNullAsync(machineId.Value, ct))?.Name;

        // The worker lookup runs only when the deployment-target lookup returned no document or a
        // null name.
        machineName ??= (await workerDocumentStore.GetOrNullAsync(machineId.Value, ct))?.Name ?? "<unknown machine>";
        return machineName;
    }
}
