/*
 * Base for persisted model entities, carrying a last-modified timestamp, a byte-array data version
 * and a collection of domain events that is left out of JSON.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model;

public abstract class Entity : IEntity, IHaveDataVersion
{
    [JsonIgnore] public DomainEventsCollection DomainEvents { get; } = new();

    protected Entity()
    {
    }

    protected Entity(Entity source)
    {
        LastModified = source.LastModified;
        // ToArray gives the copy its own array, so changing one entity's bytes does not alter the
        // other's; a null version stays null.
        DataVersion = source.DataVersion?.ToArray();
    }

    [AuditableProperty(Ignore = true)]
    public DateTimeOffset LastModified
    {
        get;
        protected set;
    }

    [ExportableProperty(ExportOnly = true)]
    [AuditableProperty(Ignore = true)]
    [ExcludeFromAuditDiff]
    public byte[] DataVersion
    {
        get;
        protected set;
    }

    public void BumpLastModified(DateTimeOffset lastModified)
    {
        LastModified = lastModified;
    }

    /// <summary>
    ///     Deleted entities should be added to history tables so they can be properly removed in partial exports.
    /// </summary>
    public virtual void RaiseDeleted()
    {
    }
}
