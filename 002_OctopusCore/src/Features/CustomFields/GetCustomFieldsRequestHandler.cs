/*
 * Returns one page of custom fields, optionally narrowed by Ids, a partial name and scopes. The Id
 * and name filters and the SortOrder ordering run in the store query, which returns the page
 * together with a total count. The scope filter then runs in memory on that page, before the
 * resources are wrapped into a paginated collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public class GetCustomFieldsRequestHandler : IHandleRequest<GetCustomFieldsRequest, GetCustomFieldsResponse>
    {
        private readonly IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore;

        public GetCustomFieldsRequestHandler(IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore)
        {
            this.customFieldStore = customFieldStore;
        }

        public async Task<GetCustomFieldsResponse> Handle(GetCustomFieldsRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();
            var customFieldIds = request.Ids.ToArray();
            var queryable = customFieldStore.Query();

            // An empty Ids list means no restriction, not a match on nothing.
            if (customFieldIds.Any())
                queryable = queryable.Where(x => customFieldIds.Contains(x.Id));

            var (list, totalResults) = await queryable
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.SortOrder)
                .ToListWithCountAsync(skip, take, cancellationToken);

            // Fields with null Scopes are dropped whenever any scope is requested. Because this
            // runs after paging, totalResults still counts the fields from before scope filtering.
            if (request.Scopes.Any())
                list = list.Where(f => f.Scopes is not null && request.Scopes.Intersect(f.Scopes).Any()).ToList();

            return new GetCustomFieldsResponse(list.Select(t => t.ToCustomFieldResource()).ToPaginatedCollection(take, totalResults));
        }
    }
}
