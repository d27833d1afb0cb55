/*
 * Abstract base for runbook ids: subtypes supply a type tag, ordering and the legacy string form.
 */
using System;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Projects;

public abstract record RunbookIdentifier : IComparable, IPersistenceTypedId
{
    public abstract RunbookIdentifierType Type { get; }

    public abstract int CompareTo(object? obj);
    public abstract string ToLegacyStringId();
}
