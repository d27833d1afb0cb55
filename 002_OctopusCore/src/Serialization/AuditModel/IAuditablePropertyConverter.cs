/*
 * Static abstract Audit maps an entity property to its audit-model form and is called through the
 * type itself, with no instance needed.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model;

#nullable enable

namespace Octopus.Core.Serialization.AuditModel
{
    public interface IAuditablePropertyConverter<in TEntityProperty, out TAuditModelProperty>
    {
        static abstract TAuditModelProperty Audit(TEntityProperty input);
    }
}
