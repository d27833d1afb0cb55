/*
 * Answers two request types for a single project trigger. Both load the trigger by the request's
 * id, run the feed filter polyfill on it and map it to a resource. The polyfill mutates the loaded
 * trigger, so it must run before the resource is created for the response to show the filled-in
 * slugs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using ProjectTrigger = Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger;

namespace Octopus.Core.Features.ProjectTriggers;

public class GetProjectTriggerByIdRequestHandler :
    IHandleRequest<GetProjectTriggerByIdRequest, GetProjectTriggerByIdResponse>,
    IHandleRequest<GetProjectTriggerByProjectIdAndTriggerIdRequest, GetProjectTriggerByProjectIdAndTriggerIdResponse>

{
    private readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore;
    private readonly ICreateProjectTriggerResourceFromProjectTrigger resourceCreator;
    private readonly IFeedFilterPolyfill feedFilterPolyFill;

    public GetProjectTriggerByIdRequestHandler(
        IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore,
        ICreateProjectTriggerResourceFromProjectTrigger resourceCreator,
        IFeedFilterPolyfill feedFilterPolyFill)
    {
        this.projectTriggerStore = projectTriggerStore;
        this.resourceCreator = resourceCreator;
        this.feedFilterPolyFill = feedFilterPolyFill;
    }

    public async Task<GetProjectTriggerByIdResponse> Handle(GetProjectTriggerByIdRequest request, CancellationToken cancellationToken)
    {
        var projectTrigger = await this.projectTriggerStore.GetAsync(request.Id.Value, cancellationToken);

        // The boolean result is ignored, so if nothing needed filling or polyfilling failed, the
        // trigger is mapped exactly as stored.
        await feedFilterPolyFill.TryToPolyfill(projectTrigger, cancellationToken);

        return new GetProjectTriggerByIdResponse(
            this.resourceCreator.Create(projectTrigger));
    }

    public async Task<GetProjectTriggerByProjectIdAndTriggerIdResponse> Handle(GetProjectTriggerByProjectIdAndTriggerIdRequest request, CancellationToken cancellationToken)
    {
        var projectTrigger = await this.projectTriggerStore.GetAsync(request.Id.Value, cancellationToken);

        // The same in-place polyfill as above. Nothing here writes the trigger back, so the filled
        // slugs shape only this response.
        await feedFilterPolyFill.TryToPolyfill(projectTrigger, cancellationToken);

        return new GetProjectTriggerByProjectIdAndTriggerIdResponse(
            this.resourceCreator.Create(projectTrigger));
    }
}
