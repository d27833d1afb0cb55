/*
 * Deletes one signing key by id, but only once that key has expired. A key that has not expired is
 * refused with a DomainException telling the caller to rotate first, so a rotation must precede
 * its removal.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing;

public class RevokeSigningKeyCommandV1Handler(IDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore) : IHandleCommand<RevokeSigningKeyCommandV1, RevokeSigningKeyResponseV1>
{
    public async Task<RevokeSigningKeyResponseV1> Handle(RevokeSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        var signingKey = await signingKeyDocumentStore.GetAsync(command.Id, cancellationToken);
        if (!signingKey.IsExpired())
        {
            throw new DomainException($"{command.Id} is the main signing key. Consider rotating first.");
        }

        await signingKeyDocumentStore.Remove(signingKey, cancellationToken, true);
        return new RevokeSigningKeyResponseV1();
    }
}
