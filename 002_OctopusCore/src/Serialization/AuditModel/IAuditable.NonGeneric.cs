/*
 * Lets an entity produce its audit representation, returned untyped as object.
 */
using Octopus.Core.Extensions;

#nullable enable

namespace Octopus.Core.Serialization.AuditModel
{
    public interface IAuditable
    {
        object Audit();
    }
}
