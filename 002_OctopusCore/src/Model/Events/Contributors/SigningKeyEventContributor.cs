/*
 * Turns signing key lifecycle changes into audit event builders. Each override is an async
 * iterator yielding builders worded by the key's Id and its activation or expiry state; Modified
 * compares old and new documents and reports only transitions into those states.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Model.Events.Contributors;

public class SigningKeyEventContributor : DefaultEventContributor<SigningKey, SigningKeyId>
{
    public override async IAsyncEnumerable<EventBuilder> Created(SigningKey document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // force async execution

        // Keys not yet activated are reported as pending, so creation yields exactly one event
        // either way.
        if (document.IsActivated())
            yield return Event.Build(EventCategory.Created, null).Append($"Signing key {document.Id} was created");
        else
            yield return Event.Build(EventCategory.Created, null).Append($"Pending signing key {document.Id} was created");
    }

    public override async IAsyncEnumerable<EventBuilder> Modified(SigningKey fromDocument, SigningKey toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // force async execution

        // The two checks are independent, so one change can yield two events, or none if neither
        // state flips; reversals are not reported.
        if (!fromDocument.IsActivated() && toDocument.IsActivated())
            yield return Event.Build(EventCategory.Modified, null).Append($"Signing key {fromDocument.Id} was activated");

        if (!fromDocument.IsExpired() && toDocument.IsExpired())
            yield return Event.Build(EventCategory.Modified, null).Append($"Signing key {fromDocument.Id} was expired");
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(SigningKey document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // force async execution

        // Deletion is always worded as revocation, whatever the key's state.
        yield return Event.Build(EventCategory.Deleted, null).Append($"Signing key {document.Id} was revoked");
    }
}
