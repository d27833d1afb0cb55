/*
 * Answers a request for a space default retention policy by type. It queries stored policies for
 * the first whose RetentionType value matches the request's, throws EntityNotFoundException when
 * none matches, and returns the match mapped through ToResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Retention;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Retention
{
    public class GetDefaultRetentionPolicyByTypeRequestHandler: IHandleRequest<GetDefaultRetentionPolicyByTypeRequest, GetDefaultRetentionPolicyByTypeResponse>
    {
        private readonly IReadOnlyDocumentStore<RetentionPolicyBase, string> retentionPolicyDocumentStore;
        public GetDefaultRetentionPolicyByTypeRequestHandler(IReadOnlyDocumentStore<RetentionPolicyBase, string> retentionPolicyDocumentStore)
        {
            this.retentionPolicyDocumentStore = retentionPolicyDocumentStore;
        }

        public async Task<GetDefaultRetentionPolicyByTypeResponse> Handle(GetDefaultRetentionPolicyByTypeRequest request,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // If several stored policies share the type, only the first one the query yields is
            // returned.
            var retentionPolicy = await retentionPolicyDocumentStore.Query()
                .Where(rp => rp.RetentionType.Value == request.RetentionType.Value)
                .FirstOrDefaultAsync(cancellationToken);   
            
            if (retentionPolicy == null)
            {
                throw new EntityNotFoundException($"No default retention policy found for type '{request.RetentionType}'.");
            }    
            
            // ToResource throws NotSupportedException for any policy subtype it has no case for.
            return new GetDefaultRetentionPolicyByTypeResponse(retentionPolicy.ToResource());
        }
    }
}
