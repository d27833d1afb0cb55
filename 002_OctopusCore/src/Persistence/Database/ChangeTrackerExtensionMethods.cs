/*
 * Rebuilds a tracked Entity Framework entity as it stood before its pending changes, including the
 * related entities in its eager-loaded navigations. The original scalar values become a fresh
 * object. Each loaded, eager navigation is then filled with entries whose original foreign key
 * matches the owner's original principal key. Those related entries are rebuilt the same way,
 * recursively. A shared set of visited entries ends the recursion when relationships loop back,
 * and reflection writes the rebuilt children into the navigation's property or field as a List,
 * HashSet or single reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database;

public static class ChangeTrackerExtensionMethods
{
    // ReSharper disable once InconsistentNaming
    static readonly MethodInfo EnumerableCastMethodInfo = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
        .Single(m => m is { Name: nameof(Enumerable.Cast) } && m.GetParameters() is { Length: 1 });

    public static TEntity? GetOriginalUnmodifiedObject<TEntity>(this ChangeTracker changeTracker, TEntity entity) where TEntity : class, ICanBePersisted
    {
        // Materialised once so every nested lookup during the recursion scans the same set of
        // entries.
        var changeTrackerEntries = changeTracker.Entries().ToArray();
        var seen = new HashSet<object>();

        // Returns a new object holding the entry's original values, with eager navigations
        // populated recursively through MakeOriginalItemsForNavigationEntry, which calls back into
        // this function for each related entry.
        object? AreaAffected(EntityEntry targetEntry)
        {
            // A revisited entry yields null, and the caller drops it with WhereNotNull. A child
            // whose navigation points back to its parent therefore leaves that member unset
            // instead of recursing forever.
            if (!seen.Add(targetEntry))
                // Even if not accurate we have already seen this entity earlier
                return null;
            // ToObject copies only property values into a new instance of the entry's CLR type, so
            // navigations start as the constructor leaves them.
            var originalUnmodifiedObject = targetEntry.OriginalValues.ToObject();

            // Navigations that are not loaded or not configured as eager keep whatever ToObject
            // produced.
            var eagerLoadedNavigations = targetEntry.Navigations.Where(navigation => navigation?.IsLoaded == true && navigation.Metadata?.IsEagerLoaded == true);
            foreach (var navigationEntry in eagerLoadedNavigations)
            {
                var originalParentKeyValues = GetMethodOriginalParentKeyValues(targetEntry, navigationEntry);
                var originalItems = MakeOriginalItemsForNavigationEntry(navigationEntry, originalParentKeyValues);

                SetNavigationValue(originalUnmodifiedObject!, navigationEntry, originalItems);
            }

            return originalUnmodifiedObject;
        }

        object?[] MakeOriginalItemsForNavigationEntry(NavigationEntry navigationEntry, object?[] originalParentKeyValues)
        {
            // Skip navigations carry their own foreign key, so both metadata kinds resolve to the
            // key that links the owner to the related rows.
            var foreignKey = navigationEntry.Metadata switch
            {
                INavigation navigation => navigation.ForeignKey,
                ISkipNavigation skipNavigation => skipNavigation.ForeignKey,
                null => throw new ArgumentNullException(nameof(navigationEntry.Metadata))
            };

            var foreignKeyProperties = foreignKey.Properties.ToArray();

            // Candidates are entries of the foreign key's declaring type or a subtype.
            var originalTargetItems = changeTrackerEntries
                .Where(entry => foreignKey.DeclaringEntityType.IsAssignableFrom(entry.Metadata)) //Only get the entry type we are relating the navigation to
                .Where(entry => entry is not { State: EntityState.Detached or EntityState.Added }) //Deleted entities get removed from the context but it still has the complete object so we need to ignore it here
                .Where(entry => // Check that the target entity is in fact related to the owning entity by comparing the foreign key from the target entry with the key from the owning entry
                {
                    // Original values are compared, so a child whose parent id was changed from 5
                    // to 7 still matches parent 5, and one newly moved to 5 does not.
                    // SequenceEqual compares the boxed values element by element in key-property
                    // order.
                    var foreignKeyValues = foreignKeyProperties.Select(p => entry.Property(p).OriginalValue);
                    return originalParentKeyValues.SequenceEqual(foreignKeyValues);
                })
                .Select(AreaAffected)
                .WhereNotNull()
                .ToArray();
            return originalTargetItems;
        }

        object?[] GetMethodOriginalParentKeyValues(EntityEntry targetEntry, NavigationEntry navigationEntry)
        {
            var foreignKey = navigationEntry.Metadata switch
            {
                INavigation navigation => navigation.ForeignKey,
                ISkipNavigation skipNavigation => skipNavigation.ForeignKey,
                _ => throw new NotSupportedException($"Unable to get foreign key from unhandled {typeof(INavigationBase)} implementation {navigationEntry.Metadata.GetType()}")
            };

            var principalInRelationship = foreignKey.PrincipalKey.Properties.ToArray();
            // Reads the owner's original principal key values, in the key's property order, for
            // comparison with each candidate's foreign key.
            var originalParentKeyValues = principalInRelationship.Select(p => targetEntry.Property(p).OriginalValue).ToArray();
            return originalParentKeyValues;
        }

        // For an entity the context is not tracking, the entry comes back Detached, and no
        // original state exists to rebuild.
        var entry = changeTracker.Context.Entry(entity);
        if (entry.State == EntityState.Detached)
            return default;
        return AreaAffected(entry) as TEntity;
    }

    static void SetNavigationValue(object originalUnmodifiedObject, NavigationEntry navigationEntry, object?[] originalItems)
    {
        var itemType = navigationEntry.Metadata.TargetEntityType.ClrType;
        // Resolves the member used for setting (forSet true) and throws with EF's explanation when
        // none exists.
        if (!navigationEntry.Metadata.TryGetMemberInfo(false, true, out var memberInfo, out var errorMessage))
            throw new InvalidOperationException($"No property setter or mutable field found for {navigationEntry.GetType().Name} of {navigationEntry.Metadata.TargetEntityType.Name} entities on parent {navigationEntry.Metadata.DeclaringType.Name}. {errorMessage}");

        switch (navigationEntry)
        {
            case CollectionEntry:
            {
                // Wraps the rebuilt items as IEnumerable<T>, which the List or HashSet constructor
                // then enumerates.
                var matchingItems = EnumerableCastMethodInfo.MakeGenericMethod(itemType).Invoke(null, [originalItems])!;
                var type = memberInfo switch
                {
                    PropertyInfo propertyInfo => propertyInfo.PropertyType,
                    FieldInfo fieldInfo => fieldInfo.FieldType,
                    _ => throw new InvalidOperationException($"No property setter or mutable field found for {navigationEntry.GetType().Name} of {navigationEntry.Metadata.TargetEntityType.Name} entities on parent {navigationEntry.Metadata.DeclaringType.Name}.")
                };

                // ReSharper disable once AssignNullToNotNullAttribute
                var listType = typeof(List<>).MakeGenericType(itemType);

                // List<T> is tried first, which covers members typed List<T>, IList<T>,
                // ICollection<T> or IEnumerable<T>. A member typed ISet<T> falls through to
                // HashSet<T>, and any other type throws. An empty result still assigns an empty
                // collection.
                if (listType.IsAssignableTo(type))
                {
                    var value = Activator.CreateInstance(listType, matchingItems) ?? throw new InvalidOperationException($"Failed to create {listType} with range of items.");
                    SetValue(value);
                    return;
                }

                var hashSetType = typeof(HashSet<>).MakeGenericType(itemType);
                if (hashSetType.IsAssignableTo(type))
                {
                    var value = Activator.CreateInstance(hashSetType, matchingItems) ?? throw new InvalidOperationException($"Failed to create {hashSetType} with range of items.");
                    SetValue(value);
                    return;
                }

                throw new InvalidOperationException($"Unable to find a suitable collection type to assign to property or field of type {type}");
            }
            case ReferenceEntry:
            {
                // Zero related items gives null, so SetValue leaves the member untouched. More
                // than one makes SingleOrDefault throw.
                var value = originalItems.SingleOrDefault();
                SetValue(value);
                break;
            }
        }

        void SetValue(object? value)
        {
            if (value is null)
                return;

            switch (memberInfo)
            {
                case PropertyInfo property:
                {
                    // true includes non-public setters, so private set accessors are used too.
                    var setMethod = property.GetSetMethod(true);
                    if (setMethod is not null)
                    {
                        setMethod.Invoke(originalUnmodifiedObject, [value]);
                        return;
                    }

                    // It can be an init only or readonly property
                    goto default;
                }
                case FieldInfo field:
                {
                    // Reflection writes the field even when it is declared readonly.
                    field.SetValue(originalUnmodifiedObject, value);
                    return;
                }
                default:
                    throw new InvalidOperationException($"No property setter or mutable field found for {navigationEntry.GetType().Name} of {navigationEntry.Metadata.TargetEntityType.Name} entities on parent {navigationEntry.Metadata.DeclaringType.Name}.");
            }
        }
    }

    static bool EntryTypeIsAssignableFrom(this EntityEntry entry, IEntityType type)
    {
        if (entry.Metadata.ClrType != type.ClrType)
        {
            return entry.Metadata.BaseType?.ClrType is { } baseType && type.ClrType.IsAssignableTo(baseType);
        }

        return true;
    }

    public static EntityEntry<T> GetEntryOrThrow<T>(this ChangeTracker changeTracker, T aggregateRoot) where T : class
    {
        // Matches by reference identity rather than by key. The exception text uses the
        // aggregate's ToString.
        return changeTracker.Entries<T>().FirstOrDefault(entry => ReferenceEquals(entry.Entity, aggregateRoot))
               ?? throw new ArgumentException($"Could not find Entry for {aggregateRoot}");
    }
}
