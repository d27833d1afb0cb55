/*
 * Returns custom fields from every space partition as resources. The optional include-space and
 * exclude-space filters are added to the store query before it runs. The scope filter is applied
 * afterwards to the materialised list, because it works on the Scopes of the mapped resources.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetCustomFieldsAcrossAllSpacesBffRequestHandler : IHandleRequest<GetCustomFieldsAcrossAllSpacesBffRequest, GetCustomFieldsAcrossAllSpacesBffResponse>
{
    readonly IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldsStore;

    public GetCustomFieldsAcrossAllSpacesBffRequestHandler(IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldsStore)
    {
        this.customFieldsStore = customFieldsStore;
    }

    public async Task<GetCustomFieldsAcrossAllSpacesBffResponse> Handle(GetCustomFieldsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        var query = customFieldsStore.ForAllSpacePartitions().Query();
        if (!string.IsNullOrEmpty(request.FilterBySpace))
            query = query.Where(customField => customField.SpaceId == request.FilterBySpace.ToSpaceId());
        if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
            query = query.Where(customField => customField.SpaceId != request.FilterByExcludedSpace.ToSpaceId());

        // Each field is projected to its resource form before the list is materialised, so the
        // later scope check sees resource scopes.
        var customFields =
            await query.Select(customField => customField.ToCustomFieldResource())
                .ToListAsync(cancellationToken);

        // With no requested scopes every field is kept; otherwise a field stays only if it has
        // scopes and shares at least one with the request. For example, requesting {A} keeps a
        // field scoped {A, B} but drops one scoped {B} or with null scopes.
        if (request.Scopes.Any())
        {
            customFields = customFields
                .Where(customField => customField.Scopes != null && request.Scopes.Intersect(customField.Scopes).Any())
                .ToList();
        }

        return new GetCustomFieldsAcrossAllSpacesBffResponse(customFields.ToArray());
    }
}
