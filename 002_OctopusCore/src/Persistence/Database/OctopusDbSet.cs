/*
 * Extends Entity Framework's internal set type so that write operations stamp entities and raise
 * domain hooks before the normal tracking logic runs. Add and Update call BumpLastModified with
 * the injected clock's UTC time on entities that implement IHaveLastModified, and Remove calls
 * RaiseDeleted on aggregates. Each range overload either routes through these single-entity
 * methods or repeats the stamping loop itself. Update reads the entity's tracking entry directly
 * from the state manager, runs aggregate change detection, and falls back to the base Update only
 * when the entity is not tracked.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Internal;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Model;
using Octopus.Time;

namespace Octopus.Core.Persistence.Database
{
    class OctopusDbSet<TEntity> : InternalDbSet<TEntity> where TEntity : class
    {
        readonly IClock clock;
        /// <summary>
        /// Kept for the state-manager and change-tracker lookups in Update.
        /// </summary>
        readonly DbContext dbContext;

        public OctopusDbSet(DbContext dbContext, string entityTypeName, IClock clock) : base(dbContext, entityTypeName)
        {
            this.clock = clock;
            this.dbContext = dbContext;
        }

        public override EntityEntry<TEntity> Add(TEntity entity)
        {
            // Stamped before base.Add, so the new value is already set when the entity starts
            // being tracked.
            TryBumpLastModified(entity);
            return base.Add(entity);
        }

        public override async ValueTask<EntityEntry<TEntity>> AddAsync(TEntity entity, CancellationToken cancellationToken = new CancellationToken())
        {
            TryBumpLastModified(entity);
            return await base.AddAsync(entity, cancellationToken);
        }
        
        public override EntityEntry<TEntity> Update(TEntity entity)
        {
            // Taken straight from the state manager rather than through DbContext.Entry; for an
            // entity that is not tracked, this yields a Detached entry.
            var entry = EntryWithoutDetectChanges(entity);
            TryBumpLastModified(entity);
            entry.DetectAggregateChanges();
            // A tracked entity keeps its current state rather than being forced through
            // base.Update, and its entry is read again from the change tracker. Only a Detached
            // entity goes to base.Update, which attaches it.
            if (entry.State != EntityState.Detached)
            {
                return dbContext.ChangeTracker.GetEntryOrThrow(entity);
            }
            return base.Update(entity);
        }

        public override EntityEntry<TEntity> Remove(TEntity entity)
        {
            (entity as IAggregate)?.RaiseDeleted();
            return base.Remove(entity);
        }
        
        public override void AddRange(params TEntity[] entities)
        {
            // Stamps every entity first, then hands the whole array to the base method in one
            // call.
            foreach(var entity in entities)
            {
                TryBumpLastModified(entity);
            }
            base.AddRange(entities);
        }
        
        public override async Task AddRangeAsync(params TEntity[] entities)
        {
            // Adds entities one at a time through AddAsync so each one is stamped. This overload
            // takes no token, so the default token is used.
            foreach(var entity in entities)
            {
                await AddAsync(entity);
            }
        }
        
        public override async Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = new CancellationToken())
        {
            foreach(var entity in entities)
            {
                await AddAsync(entity, cancellationToken);
            }
        }

        public override void AddRange(IEnumerable<TEntity> entities)
        {
            // Each entity goes through the overridden Add, so stamping applies to it.
            foreach (var e in entities) 
                Add(e);
        }
        
        public override void UpdateRange(IEnumerable<TEntity> entities)
        {
            // Each entity goes through the overridden Update, so each one gets the
            // tracked-or-attach decision separately.
            foreach (var e in entities) 
                Update(e);
        }

        public override void UpdateRange(params TEntity[] entities)
        {
            foreach (var e in entities)
                Update(e);
        }

        public override void RemoveRange(params TEntity[] entities)
        {
            // Each entity goes through the overridden Remove, so aggregates raise their deleted
            // hook one by one.
            foreach (var e in entities)
                Remove(e);
        }

        public override void RemoveRange(IEnumerable<TEntity> entities)
        {
            foreach (var e in entities) 
                Remove(e);
        }

        EntityEntry<TEntity> EntryWithoutDetectChanges(TEntity entity)
        {
            return new EntityEntry<TEntity>(dbContext.GetDependencies().StateManager.GetOrCreateEntry(entity, EntityType));
        }

        void TryBumpLastModified(TEntity entity)
        {
            // Entities without IHaveLastModified are left unchanged. The clock is read once per
            // entity, so a range of adds can end up with slightly different timestamps.
            if (entity is IHaveLastModified hasLastModified)
                hasLastModified.BumpLastModified(clock.GetUtcTime());
        }
    }
}
