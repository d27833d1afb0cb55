/*
 * Persistable document with an optional string id and name.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events;

public class DocumentTypeDocument : IId<string>, ICanBePersisted, INamed
{
    public string? Id { get; set; }
    public string? Name { get; set; }
}
