/*
 * Returns every EventGroup value, or only those that apply to the requested target when one is
 * given, each as a resource carrying its id, display name and the enum names of its event
 * categories.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Events
{
    public class GetEventGroupsRequestHandler : IHandleRequest<GetEventGroupsRequest, GetEventGroupsResponse>
    {
        public async Task<GetEventGroupsResponse> Handle(GetEventGroupsRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var categories = Enum.GetValues(typeof(EventGroup))
                .OfType<EventGroup>()
                .Where(e => request.AppliesTo == null || e.AppliesTo(request.AppliesTo))
                .Select(x => new Resources.EventGroupResource
                {
                    Id = x.ToString(),
                    Name = x.ToFriendlyString(),
                    EventCategories = x.GetCategories().Select(ec => ec.ToString()).ToList(),
                })
                .ToList();

            return new GetEventGroupsResponse(categories);
        }
    }
}
