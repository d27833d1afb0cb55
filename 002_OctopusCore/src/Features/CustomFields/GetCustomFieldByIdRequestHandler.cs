/*
 * Answers a request for one custom field by looking it up by the request's Id in the read-only
 * store and wrapping its mapped resource in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public class GetCustomFieldByIdRequestHandler : IHandleRequest<GetCustomFieldByIdRequest, GetCustomFieldByIdResponse>
    {
        private readonly IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore;

        public GetCustomFieldByIdRequestHandler(
            IReadOnlyDocumentStore<CustomField, CustomFieldId> customFieldStore)
        {
            this.customFieldStore = customFieldStore;
        }

        public async Task<GetCustomFieldByIdResponse> Handle(GetCustomFieldByIdRequest request, CancellationToken cancellationToken)
        {
            // Mapping through ToCustomFieldResource gives this the same resource shape that the
            // list and modify handlers return.
            return new GetCustomFieldByIdResponse((await customFieldStore.GetAsync(request.Id, cancellationToken)).ToCustomFieldResource());
        }
    }
}
