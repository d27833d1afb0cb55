using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Model.Exceptions;

public static class EntityExistenceExtensionMethods
{
    /// <summary>
    /// Throws <see cref="EntityNotFoundException"/> (naming the entity's type) when a looked-up entity
    /// is missing; after the call the entity is known not to be null.
    /// </summary>
    public static void MustExist<T>([NotNull] this T? entity) where T : class
    {
        if (entity is null)
            throw new EntityNotFoundException().WithEntityType<T>();
    }
}
