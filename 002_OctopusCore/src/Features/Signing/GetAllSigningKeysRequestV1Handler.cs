/*
 * Returns every stored signing key as resources for the API, newest first, after checking that the
 * caller may view signing keys.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Signing.Mapping;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing;

public class GetAllSigningKeysRequestV1Handler : IHandleRequest<GetAllSigningKeysRequestV1, GetAllSigningKeysResponseV1>
{
    readonly IReadOnlyDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore;
    readonly IAccessChecker<SigningKey> accessChecker;

    public GetAllSigningKeysRequestV1Handler(IReadOnlyDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore, IAccessChecker<SigningKey> accessChecker)
    {
        this.signingKeyDocumentStore = signingKeyDocumentStore;
        this.accessChecker = accessChecker;
    }

    public async Task<GetAllSigningKeysResponseV1> Handle(GetAllSigningKeysRequestV1 request, CancellationToken cancellationToken)
    {
        // Runs before the query, so a caller without view rights gets an exception before the
        // store is touched.
        accessChecker.ThrowIfCannotViewDocumentType();

        // No filter is applied, so expired keys come back as well. They are ordered by Created
        // descending, so the most recently created key comes first.
        var allKeys = await signingKeyDocumentStore.Query().OrderByDescending(x => x.Created).ToListAsync(cancellationToken);
        
        return new GetAllSigningKeysResponseV1(allKeys.Select(k => k.ToSigningKeyResource()).ToArray());
    }
}
