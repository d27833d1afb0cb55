/*
 * Exposes a Guid that is meant not to change.
 */
using System;

namespace Octopus.Core.Model
{
    public interface IImmutableId
    {
        Guid ImmutableId { get; }
    }
}
