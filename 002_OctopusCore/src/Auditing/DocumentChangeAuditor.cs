using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;

namespace Octopus.Core.Auditing
{
    class DocumentChangeAuditor : IDocumentChangeAuditor
    {
        readonly Lazy<AuditingSerializer> serializer;
        readonly ICachedOctopusDbContextProvider cachedOctopusDbContextProvider;

        public DocumentChangeAuditor(Lazy<AuditingSerializer> serializer, ICachedOctopusDbContextProvider cachedOctopusDbContextProvider)
        {
            this.serializer = serializer;
            this.cachedOctopusDbContextProvider = cachedOctopusDbContextProvider;
        }
        /// <summary>
        /// Returns true when the saved record differs from its original in a way worth an audit
        /// entry. Tracked EF entities are checked through the change tracker; anything else falls
        /// back to comparing JSON.
        /// </summary>
        public bool ShouldAuditChange(ChangeEntry changeEntry)
        {
            var dbContext = cachedOctopusDbContextProvider.CachedDbContext;

            // Only types mapped in the EF model can be inspected through the change tracker.
            if (dbContext != null && dbContext.Model.FindEntityType(changeEntry.CurrentValue.GetType()) != null)
            {
                var entry = dbContext.Entry(changeEntry.CurrentValue);
                // A detached entry has no tracked state to inspect, so it goes to the JSON
                // comparison.
                if (entry != null && entry.State != EntityState.Detached)
                {
                    // This checks to see if any dependent entities exist and should be compared.
                    foreach (var aggregateEntry in entry.GetAggregateEntities(false))
                    {
                        // An added or removed dependent always changes the aggregate.
                        if (aggregateEntry.State is EntityState.Added or EntityState.Deleted)
                        {
                            return true;
                        }

                        // There may be changes that have occurred to aggregate entries in memory.
                        // The Modified event stored on entities indicates that a change to the database must occur.
                        var entityModified = aggregateEntry.Properties
                            .Where(p => p.Metadata.PropertyInfo?.DeclaringType != typeof(Aggregate) || (p.Metadata.Name != "LastModified" && p.Metadata.Name != "DataVersion"))
                            .Any(p => p.IsModified);

                        var navigationsModified = aggregateEntry.Navigations.Any(n => n.IsModified);


                        if (entityModified || navigationsModified)
                        {
                            return true;
                        }

                        // This check examines the entity changes to understand if a parent document should be modified
                        // In some circumstances, the parent won't be detected as modified. We need to "walk backwards" to ensure we capture
                        // all parent documents that should be audited.
                        var manager = aggregateEntry.Context.GetDependencies().StateManager;

                        foreach (var navigation in aggregateEntry.Navigations
                            .Select(n => n.Metadata)
                            .OfType<INavigation>())
                        {
                            var keyValueDependents = navigation.ForeignKey.PrincipalKey.Properties
                                .Select(p => aggregateEntry.Property(p).CurrentValue)
                                .ToList();

                            // Finds tracked dependents pointing at this entry's principal key, so
                            // a deleted child is caught even when the parent itself shows no
                            // modification.
                            var dependents = manager.GetDependents(keyValueDependents, navigation.ForeignKey);

                            var deletedFkDependents = dependents.Any(d => d.EntityState == EntityState.Deleted);

                            if (deletedFkDependents)
                            {
                                return true;
                            }
                        }

                    }
                    // Tracked and nothing changed anywhere in the aggregate, so no audit entry is
                    // made.
                    return false;
                }
            }

            // Deleted untracked documents are not audited here.
            if (changeEntry != null && changeEntry.State == ChangeEntryState.Deleted)
            {
                return false;
            }

            var before = changeEntry.GetOriginalValue();

            var json1 = serializer.Value.ToJson(before);
            var json2 = serializer.Value.ToJson(changeEntry.CurrentValue);
            // A null serialisation cannot be compared, so it is rejected rather than treated as
            // equal.
            if (json2 == null || json1 == null)
                throw new ArgumentException("Cannot audit documents that serialize to null.");
            // Plain string comparison; it relies on the serializer writing equal values in the
            // same order.
            return json1 != json2;
        }
    }
}
