/*
 * Turns an ArgoCD application watch event, sent as JSON by a gateway, into a create, update or
 * delete of the stored application record. Handle first parses the JSON into a typed event plus
 * the raw "application" manifest. It then finds the sending gateway by its gRPC client ID and
 * dispatches on the event type string. ADDED and MODIFIED both upsert by looking up a record by
 * gateway ID and Kubernetes UID, DELETED removes a matching record if one exists, and any other
 * type is only logged. The response carries the ID of the created or updated application, or null
 * otherwise.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Domain;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Serilog;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ProcessArgoCDApplicationEventCommandHandler : IHandleCommand<ProcessArgoCDApplicationEventCommand, ProcessArgoCDApplicationEventResponse>
{
    private readonly IArgoCDApplicationRepository applicationRepository;
    private readonly IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore;
    private readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore;
    private readonly ILogger logger;

    public ProcessArgoCDApplicationEventCommandHandler(
        IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore,
        IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore,
        IArgoCDApplicationRepository applicationRepository,
        ILogger logger)
    {
        this.applicationRepository = applicationRepository;
        // Application records are read and written through a store converted by AsSystemRunner,
        // with a message stating that only the system may change them.
        this.applicationStore = applicationStore.AsSystemRunner("ArgoCD applications can only be modified by the system");
        this.gatewayStore = gatewayStore;
        this.logger = logger;
    }

    public async Task<ProcessArgoCDApplicationEventResponse> Handle(ProcessArgoCDApplicationEventCommand eventCommand, CancellationToken cancellationToken)
    {
        (var applicationEvent, var applicationManifest) = DeserializeApplicationEvent(eventCommand.ApplicationEventJson);

        // No match yields null, which becomes an EntityNotFoundException below; more than one
        // gateway with the same client ID makes SingleOrDefaultAsync throw.
        var gateway = await gatewayStore.Query().SingleOrDefaultAsync(g => g.GrpcClientId == eventCommand.GatewayClientId, cancellationToken);
        if (gateway == null)
        {
            throw new EntityNotFoundException("Failed to find ArgoCD Gateway with the specified client ID.").WithEntityType(typeof(ArgoCDGateway));
        }

        logger.Verbose("Processing ArgoCD application event for gateway {GatewayId} with event type {EventType}", gateway.Id, applicationEvent.Type);

        ArgoCDApplication? processedApplication = null;

        // Matching is exact and case-sensitive, so "added" falls through to the default branch.
        switch (applicationEvent.Type)
        {
            case "ADDED":
                processedApplication = await HandleApplicationAdded(gateway, applicationEvent, applicationManifest, cancellationToken);
                break;
            case "MODIFIED":
                processedApplication = await HandleApplicationModified(gateway, applicationEvent, applicationManifest, cancellationToken);
                break;
            case "DELETED":
                await HandleApplicationDeleted(gateway, applicationEvent, cancellationToken);
                break;

            default:
                HandleUnknownEventType(applicationEvent);
                break;
        }

        // Stays null for DELETED and unknown types, because only the upsert branches assign
        // processedApplication.
        return new ProcessArgoCDApplicationEventResponse(processedApplication?.Id);
    }

    private (ApplicationEvent ApplicationEvent, string ApplicationManifest) DeserializeApplicationEvent(string applicationEventJson)
    {
        var applicationJson = JsonNode.Parse(applicationEventJson);
        // The manifest is kept as a JSON node apart from the typed event, so fields that
        // ApplicationEvent does not model still reach the repository as text.
        var applicationManifest = applicationJson["application"];
        var deserializedObject = JsonSerializer.Deserialize<ApplicationEvent>(applicationJson);

        if (deserializedObject == null || applicationManifest == null)
            throw new InvalidOperationException("Failed to deserialize ApplicationEvent from applicationEventJson");

        // The ??= operators fill kind and apiVersion only when they are missing or JSON null;
        // apiVersion is built as "Group/Version" from the constant, and values already present are
        // kept.
        applicationManifest["kind"] ??= ArgoCDConstants.ArgoCDApplicationGvk.Kind;
        applicationManifest["apiVersion"] ??= $"{ArgoCDConstants.ArgoCDApplicationGvk.Group}/{ArgoCDConstants.ArgoCDApplicationGvk.Version}";

        // ToJsonString serialises the node after the defaults above were added, so the returned
        // manifest includes them.
        return (deserializedObject, applicationManifest.ToJsonString());
    }

    /// <summary>
    /// Handle the ADDED event type. This is called when an application is added to Kubernetes, per the ArgoCd watch event types
    /// we will treat it as an upsert operation to ensure idempotency, and to handle cases where the resync timer triggers a new ADDED
    /// event for an existing application.
    /// </summary>
    /// <param name="gateway">The gateway which is sending the message</param>
    private async Task<ArgoCDApplication> HandleApplicationAdded(
        ArgoCDGateway gateway,
        ApplicationEvent applicationEvent,
        string applicationManifest,
        CancellationToken cancellationToken)
    {
        // The lookup is scoped to this gateway, so the same UID reported by another gateway is
        // treated as a separate application.
        var existingApplication = await TryGetArgoCDApplicationByUid(gateway, applicationEvent.Application.Metadata.Uid, cancellationToken);

        if (existingApplication is not null)
        {
            return await applicationRepository.UpdateApplication(gateway, existingApplication, applicationEvent.Application, applicationManifest, cancellationToken);
        }

        return await applicationRepository.CreateApplication(gateway, applicationEvent.Application, applicationManifest, cancellationToken);
    }

    /// <summary>
    /// Handle the MODIFIED event type. This is called when an application is modified in Kubernetes.
    /// </summary>
    private async Task<ArgoCDApplication> HandleApplicationModified(
        ArgoCDGateway gateway,
        ApplicationEvent applicationEvent,
        string applicationManifest,
        CancellationToken cancellationToken)
    {
        // A MODIFIED event for an unknown UID creates the record, so a missed ADDED event still
        // ends with a stored application.
        var application = await TryGetArgoCDApplicationByUid(gateway, applicationEvent.Application.Metadata.Uid, cancellationToken);

        if (application is null)
        {
            return await applicationRepository.CreateApplication(gateway, applicationEvent.Application, applicationManifest, cancellationToken);
        }
        return await applicationRepository.UpdateApplication(
            gateway,
            application,
            applicationEvent.Application,
            applicationManifest,
            cancellationToken);
    }

    private async Task HandleApplicationDeleted(
        ArgoCDGateway gateway,
        ApplicationEvent applicationEvent,
        CancellationToken cancellationToken)
    {
        // Uses the same gateway-and-UID lookup as the upsert paths, so only a record created by
        // this gateway can be deleted here.
        var application = await TryGetArgoCDApplicationByUid(gateway, applicationEvent.Application.Metadata.Uid, cancellationToken);

        if (application is null)
        {
            // An unknown application is ignored rather than reported, so repeated DELETED events
            // for the same UID do nothing.
            return;
        }

        await applicationRepository.DeleteApplication(application, cancellationToken);
    }

    private void HandleUnknownEventType(ApplicationEvent applicationEvent)
    {
        // Only logs and does not throw, so the command still completes and returns a null ID.
        logger.Warning("Received unknown ArgoCD application event type: {EventType} for application {ApplicationName}", applicationEvent.Type, applicationEvent.Application.Metadata.Name);
    }

    private async Task<ArgoCDApplication?> TryGetArgoCDApplicationByUid(
        ArgoCDGateway gateway,
        Guid uid,
        CancellationToken cancellationToken)
    {
        // Both the gateway ID and the UID must match; more than one matching record makes
        // SingleOrDefaultAsync throw instead of picking one.
        var application = await applicationStore.Query()
            .SingleOrDefaultAsync(a => a.ArgoCDGatewayId == gateway.Id && a.Uid == uid, cancellationToken);
        return application;
    }
}
