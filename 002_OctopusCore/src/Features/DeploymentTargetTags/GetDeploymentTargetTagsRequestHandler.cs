using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.DeploymentTargetTags;

/// <summary>
/// Handle a <see cref="GetDeploymentTargetTagsRequest"/> to find deployment target tags in the current space context
/// This handler will examine the provided tags and machine ids values to determine which deployment target tags should be returned if the caller supplied any
/// </summary>
public class GetDeploymentTargetTagsRequestHandler : IHandleRequest<GetDeploymentTargetTagsRequest, GetDeploymentTargetTagsResponse>
{
    private readonly IReadOnlyDocumentStore<Model.DeploymentTargetTags.DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore;

    public GetDeploymentTargetTagsRequestHandler(IReadOnlyDocumentStore<Model.DeploymentTargetTags.DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore)
    {
        this.deploymentTargetTagStore = deploymentTargetTagStore;
    }

    public async Task<GetDeploymentTargetTagsResponse> Handle(GetDeploymentTargetTagsRequest request, CancellationToken cancellationToken)
    {
        // Paging defaults to skip 0 and take 30 when the request gives no values.
        var (skip, take) = request.GetPaginationValues(0, 30);
        // The query is scoped to the request's space before any filter, so results never cross
        // spaces.
        var deploymentTargetTags = deploymentTargetTagStore.ForSpace(request.SpaceId).Query();

        // An empty Tags list means no tag filter, not "match nothing".
        if (request.Tags.Count > 0)
            deploymentTargetTags = deploymentTargetTags.Where(t => request.Tags.Contains(t.Tag));

        // An empty MachineIds list likewise means no machine filter; when both lists are given, a
        // tag must satisfy both.
        if (request.MachineIds.Count > 0)
        {
            // Ids are materialised into a list once so the query captures a fixed set of MachineId
            // values.
            var machineIds = request.MachineIds.Select(mi => MachineId.Create<MachineId>(mi)).ToList();

            deploymentTargetTags =
                deploymentTargetTags.Where(t => t.DeploymentTargets.Any(dt => machineIds.Contains(dt.MachineId)));
        }

        // Ordering by Tag before Skip and Take keeps pages stable; without it pages could overlap
        // or skip tags.
        var items =
            (await deploymentTargetTags
                .OrderBy(t => t.Tag)
                .Skip(skip)
                .Take(take)
                .ToListAsync(cancellationToken))
            .Select(t => new DeploymentTargetTagResource(t.Tag, t.SpaceId))
            .ToList();

        // The count is the total number of matching tags, not the size of this page, so callers
        // can work out how many pages there are.
        return new GetDeploymentTargetTagsResponse(items, await deploymentTargetTags.CountAsync(cancellationToken));
    }
}
