/*
 * Fetches a single tag set by the request's Id and returns its resource mapping. Unlike the list
 * handlers, it applies no scope or toggle filtering.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Features.TagSets.Mapping;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.TagSets
{
    public class GetTagSetByIdRequestHandler : IHandleRequest<GetTagSetByIdRequest, GetTagSetByIdResponse>
    {
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;

        public GetTagSetByIdRequestHandler(IReadOnlyDocumentStore<TagSet, string> tagSetStore)
        {
            this.tagSetStore = tagSetStore;
        }

        public async Task<GetTagSetByIdResponse> Handle(GetTagSetByIdRequest request, CancellationToken cancellationToken)
        {
           // Id.Value goes straight to GetAsync, so a missing id is handled however the store
           // handles it.
           return new GetTagSetByIdResponse((await tagSetStore.GetAsync(request.Id.Value, cancellationToken)).ToTagSetResource());
        }
    }
}
