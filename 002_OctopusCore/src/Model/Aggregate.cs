/*
 * Base for aggregates: holds a domain event collection that JSON serialization skips, plus a
 * last-modified time and a data version byte array that auditing ignores. It also offers a copy
 * constructor and a deletion hook that does nothing unless a subclass overrides it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model;
#nullable enable

public abstract class Aggregate : IAggregate
{
    [JsonIgnore]
    public DomainEventsCollection DomainEvents { get; } = new();

    protected Aggregate() { }

    /// <summary>
    /// Copies another aggregate's state; source must not be null, since it is dereferenced without
    /// a check.
    /// </summary>
    protected Aggregate(Aggregate? source)
    {
        LastModified = source!.LastModified;
        DataVersion = source.DataVersion?.ToArray(); // Creates a copy
    }

    [AuditableProperty(Ignore = true)]
    public DateTimeOffset LastModified { get; protected set; }

    [ExportableProperty(ExportOnly = true)]
    [AuditableProperty(Ignore = true)]
    [ExcludeFromAuditDiff]
    public byte[]? DataVersion { get; protected set; }

    public void BumpLastModified(DateTimeOffset lastModified) => LastModified = lastModified;

    public virtual void RaiseDeleted()
    {
        // Do nothing by default.
    }
}
