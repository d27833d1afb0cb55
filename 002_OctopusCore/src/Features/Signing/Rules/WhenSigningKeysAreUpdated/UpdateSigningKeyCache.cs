/*
 * Rebuilds the signing key cache when a SigningKeysUpdatedEvent is handled, and is registered as
 * an IEventuallyHandleEventOnEveryNode handler. Each time, it reads every signing key from the
 * read-only document store and hands the full list to the cache's Initialize.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing.Rules.WhenSigningKeysAreUpdated;

public class UpdateSigningKeyCache : IEventuallyHandleEventOnEveryNode<SigningKeysUpdatedEvent>
{
    readonly IReadOnlyDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore;
    readonly ISigningKeyCache signingKeyCache;

    public UpdateSigningKeyCache(IReadOnlyDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore, ISigningKeyCache signingKeyCache)
    {
        this.signingKeyDocumentStore = signingKeyDocumentStore;
        this.signingKeyCache = signingKeyCache;
    }

    public async Task Handle(SigningKeysUpdatedEvent e, CancellationToken cancellationToken)
    {
        // The query has no filter, so the cache is given every stored key; the event carries no
        // data that could narrow the reload to a single key.
        var keys = await signingKeyDocumentStore.Query().ToListAsync(cancellationToken);
        signingKeyCache.Initialize(keys);
    }
}
