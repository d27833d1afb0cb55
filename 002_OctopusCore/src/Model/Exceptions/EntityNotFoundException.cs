/*
 * Signals that an entity could not be found. Callers attach details through fluent With methods,
 * each of which returns the same exception so calls can be chained: the entity's type, id, ids,
 * name, or id-or-name. HasEntityType and HasEntityName check the same Data keys that
 * WithEntityType and WithEntityName use, so a handler can tell which lookup failed.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Exceptions
{
    public class EntityNotFoundException : DomainException
    {
        public EntityNotFoundException()
        {
        }

        public EntityNotFoundException(string message)
            : base(message)
        {
            // True for any non-null message; the parameterless constructor leaves it false.
            HasCustomMessage = message != null;
        }

        public EntityNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
            HasCustomMessage = message != null;
        }

        public bool HasCustomMessage { get; }

        public EntityNotFoundException WithEntityType<T>()
        {
            return WithEntityType(typeof(T));
        }

        public EntityNotFoundException WithEntityType(Type entityType)
        {
            return this.WithData("EntityType", entityType);
        }

        public EntityNotFoundException WithEntityId<TKey>(TKey entityId)
        {
            return this.WithData("EntityId", entityId);
        }

        public EntityNotFoundException WithEntityIds<TKey>(TKey[] entityIds)
        {
            return this.WithData("EntityIds", entityIds);
        }

        public EntityNotFoundException WithEntityName<T>(T entityName) where T : TinyType<string>
        {
            return this.WithData("EntityName", entityName);
        }

        public EntityNotFoundException WithEntityIdOrName<T>(T entityIdOrName) where T : TinyType<string>
        {
            return this.WithData("EntityIdOrName", entityIdOrName);
        }

        public bool HasEntityType(Type type)
        {
            // Returns false when no type was attached; otherwise it compares exact Type objects,
            // so a subtype or base type does not match.
            return Data.Contains("EntityType") && (Type)Data["EntityType"]! == type;
        }

        public bool HasEntityName<T>(T entityName) where T : TinyType<string>
        {
            // The cast to T throws if the stored EntityName is of a different TinyType, so callers
            // must ask with the same type they attached.
            return Data.Contains("EntityName") && (T)Data["EntityName"]! == entityName;
        }
    }
}
