/*
 * Builds the list of event categories from every value of the EventCategory enum that applies to
 * the requested target, turning each into a resource with its enum name as Id and its friendly
 * string as Name, sorted by that name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Events
{
    internal class GetEventCategoriesRequestHandler : IHandleRequest<GetEventCategoriesRequest, GetEventCategoriesResponse>
    {
        public async Task<GetEventCategoriesResponse> Handle(GetEventCategoriesRequest request, CancellationToken cancellationToken)
        {
            // No asynchronous work is done; awaiting an already completed task only lets the
            // method keep its async signature.
            await Task.CompletedTask;

            var categories = Enum.GetValues(typeof(EventCategory))
                .OfType<EventCategory>()
                .Where(category => category.AppliesTo(request.AppliesTo))
                .Select(x => new Resources.EventCategoryResource
                {
                    Id = x.ToString(),
                    Name = x.ToFriendlyString(),
                })
                .OrderBy(x => x.Name)
                .ToList();

            var response = new GetEventCategoriesResponse(categories);

            return response;
        }
    }
}
