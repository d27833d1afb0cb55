/*
 * Declares checks that report missing referenced ids as error strings. One form starts from a
 * source document and can allow cross-space lookups. The other forms start from a space id and
 * take an optional errorBaker to word each message; the async form is cancellable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model;

public interface IIdExistenceChecker
{
    string[] GetMissingIdErrors(object sourceDocument, IReadOnlyCollection<NamedId> idValues, bool crossSpaces = false);
    string[] GetMissingIdErrors(SpaceId sourceSpaceId, IReadOnlyCollection<NamedId> idValues, Func<NamedId, string>? errorBaker = null);

    Task<string[]> GetMissingIdErrorsAsync(SpaceId sourceSpaceId, IReadOnlyCollection<NamedId> idValues, CancellationToken cancellationToken, Func<NamedId, string>? errorBaker = null);
}
