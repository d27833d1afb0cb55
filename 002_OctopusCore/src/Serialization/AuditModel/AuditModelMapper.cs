/*
 * Lets untyped callers work with auditable entities. Audit returns an object's audit model.
 * GetAuditModelType finds the model's type by reflection, from the generic IAuditable<T>
 * interface.
 */
using System;
using System.Linq;

namespace Octopus.Core.Serialization.AuditModel;

public class AuditModelMapper
{
    public static object Audit(object entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        // Passing an object that is not IAuditable is a caller error.
        if (entity is not IAuditable auditableEntity)
            throw new ArgumentException($"Object of type {entity.GetType()} does not implement {nameof(IAuditable)}", nameof(entity));

        return auditableEntity.Audit();
    }

    public static Type? GetAuditModelType(Type entityType)
    {
        // Unlike Audit, a type that is not auditable yields null rather than an exception.
        if (!entityType.IsAssignableTo(typeof(IAuditable)))
            return null;

        var auditableInterface = entityType.GetInterfaces()
                                           .FirstOrDefault(i => i.IsConstructedGenericType && i.GetGenericTypeDefinition() == typeof(IAuditable<>));

        if (auditableInterface is null)
            throw new InvalidOperationException($"Internal Error: Type {entityType} implements {nameof(IAuditable)} but not the generic version");

        // For example, a type implementing IAuditable<ProjectAudit> yields ProjectAudit.
        return auditableInterface.GenericTypeArguments[0];
    }
}
