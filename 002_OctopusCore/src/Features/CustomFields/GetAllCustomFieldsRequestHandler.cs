/*
 * Answers a request for every custom field by loading the whole store query into memory, mapping
 * each document to its resource, and returning them as an array ordered by SortOrder; no paging or
 * filtering applies.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public class GetAllCustomFieldsRequestHandler : IHandleRequest<GetAllCustomFieldsRequest, GetAllCustomFieldsResponse>
    {
        private readonly IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore;

        public GetAllCustomFieldsRequestHandler(IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore)
        {
            this.customFieldStore = customFieldStore;
        }

        public async Task<GetAllCustomFieldsResponse> Handle(GetAllCustomFieldsRequest request, CancellationToken cancellationToken)
        {
            // Ordering happens in memory on the mapped resources' SortOrder after the full list is
            // loaded. OrderBy is stable, so fields that share a SortOrder keep the order the store
            // returned them in.
            return new GetAllCustomFieldsResponse(
                (await customFieldStore.Query().ToListAsync(cancellationToken))
                .Select(t => t.ToCustomFieldResource())
                .OrderBy(a => a.SortOrder)
                .ToArray()
            );
        }
    }
}
