/*
 * Keeps each added or modified deployment target's tag list matched to its Roles values just
 * before EF Core saves, on both the synchronous and asynchronous save paths. It collects targets
 * whose role names differ from their tag names, ignoring case, and groups those role names by
 * space. For each space it loads the target-scoped tag sets under an update lock and adds any
 * missing role names as tags in a system tag set, creating that set first if it is absent. IDs for
 * new tags and tag sets come from the GetNextKeyBlock stored procedure. It then builds a
 * name-to-tag lookup, replaces each target's tags from it, and calls DetectChanges so the new and
 * changed entities are part of the same save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.TargetTags;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using Serilog;

namespace Octopus.Core.Persistence.Database.Interceptors
{
    public class TargetTagSyncInterceptor : SaveChangesInterceptor
    {
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            // The sync work runs before the save and the incoming result is returned unchanged, so
            // this interceptor never suppresses or replaces the save.
            SyncRolesAndTags(eventData.Context);
            return result;
        }

        public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData,
            InterceptionResult<int> result,
            CancellationToken cancellationToken = default)
        {
            await SyncRolesAndTagsAsync(eventData.Context, cancellationToken);
            return result;
        }

        void SyncRolesAndTags(DbContext dbContext)
        {
            // The raw SQL with a table hint and the stored procedure calls below need a relational
            // provider, so other providers skip syncing entirely.
            if (dbContext == null || !dbContext.Database.IsRelational())
                return;

            var targetsNeedingSync = GetDeploymentTargetsNeedingSync(dbContext);
            // Returning here means saves that change no roles issue no extra queries.
            if (targetsNeedingSync.Count == 0)
                return;

            var rolesBySpace = CollectRolesBySpace(targetsNeedingSync);

            var tagCache = new Dictionary<SpaceId, Dictionary<string, Tag>>();

            foreach (var (spaceId, roles) in rolesBySpace)
            {
                var allTagSets = LoadAllTargetTagSets(dbContext, spaceId);

                // Missing tags must be added before BuildTagLookup runs, because the lookup reads
                // the same allTagSets list and has to see the tags just added to it.
                EnsureTagsExist(dbContext, allTagSets, roles, spaceId);
                tagCache[spaceId] = BuildTagLookup(allTagSets, roles);
            }

            foreach (var (entry, roles) in targetsNeedingSync)
            {
                var target = entry.Entity;
                // Every target in targetsNeedingSync added its SpaceId as a key in rolesBySpace,
                // so this indexer always finds an entry.
                SyncTargetTags(target, roles, tagCache[target.SpaceId]);
            }

            // AddTag and ChangeTags alter entities in memory; DetectChanges makes the change
            // tracker record those edits before the save continues.
            dbContext.ChangeTracker.DetectChanges();
        }

        async Task SyncRolesAndTagsAsync(DbContext dbContext, CancellationToken cancellationToken)
        {
            if (dbContext == null || !dbContext.Database.IsRelational())
                return;

            var targetsNeedingSync = GetDeploymentTargetsNeedingSync(dbContext);
            if (targetsNeedingSync.Count == 0)
                return;

            var rolesBySpace = CollectRolesBySpace(targetsNeedingSync);

            var tagCache = new Dictionary<SpaceId, Dictionary<string, Tag>>();

            foreach (var (spaceId, roles) in rolesBySpace)
            {
                var allTagSets = await LoadAllTargetTagSetsAsync(dbContext, spaceId, cancellationToken);

                await EnsureTagsExistAsync(dbContext, allTagSets, roles, spaceId, cancellationToken);
                tagCache[spaceId] = BuildTagLookup(allTagSets, roles);
            }

            foreach (var (entry, roles) in targetsNeedingSync)
            {
                // Mirrors SyncRolesAndTags step for step, with awaited queries that honour the
                // cancellation token.
                var target = entry.Entity;
                SyncTargetTags(target, roles, tagCache[target.SpaceId]);
            }

            dbContext.ChangeTracker.DetectChanges();
        }

        /// <summary>
        /// Finds all added or modified DeploymentTarget entities where the Roles collection
        /// does not match the Target-scoped tags. Returns the entry and its current
        /// role names so the caller never needs to enumerate the change tracker again.
        /// </summary>
        List<(EntityEntry<DeploymentTarget> entry, HashSet<string> roles)> GetDeploymentTargetsNeedingSync(DbContext dbContext)
        {
            var results = new List<(EntityEntry<DeploymentTarget>, HashSet<string>)>();

            foreach (var entry in dbContext.ChangeTracker.Entries<DeploymentTarget>())
            {
                // Deleted and Unchanged entries are ignored, so only targets about to be inserted
                // or updated are synced.
                if (entry.State is not (EntityState.Added or EntityState.Modified))
                    continue;

                var entity = entry.Entity;
                // Roles is read by property name from the entry's current value; if it is null or
                // not a ReferenceCollection the target is treated as having no roles.
                var roleRefs = entry.Property("Roles").CurrentValue as CalvaDor.MessageContracts.ReferenceCollection;
                var roleSet = roleRefs?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Compares against the names of every tag on the entity. Example: Roles
                // {"Web","db"} with tags {"web","DB"} compares equal and is skipped, while empty
                // Roles with tags {"web"} is included, so its tags get cleared.
                var tagRoleSet = entity.Tags
                    .Select(t => t.TagName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (!roleSet.SetEquals(tagRoleSet))
                    results.Add((entry, roleSet));
            }

            return results;
        }

        /// <summary>
        /// Groups role names by space so each space's tag sets are queried independently.
        /// </summary>
        Dictionary<SpaceId, HashSet<string>> CollectRolesBySpace(
            List<(EntityEntry<DeploymentTarget> entry, HashSet<string> roles)> targets)
        {
            var rolesBySpace = new Dictionary<SpaceId, HashSet<string>>();

            foreach (var (entry, roles) in targets)
            {
                var spaceId = entry.Entity.SpaceId;

                // Roles from every target in the same space are merged. Example: target A with
                // {web} and target B with {db}, both in one space, give that space {web, db}.
                if (!rolesBySpace.TryGetValue(spaceId, out var existing))
                {
                    existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    rolesBySpace[spaceId] = existing;
                }

                existing.UnionWith(roles);
            }

            return rolesBySpace;
        }

        /// <summary>
        /// Loads all target tag sets for a space upfront, using UPDLOCK to
        /// serialize concurrent writes for the same space.
        /// </summary>
        List<TagSet> LoadAllTargetTagSets(DbContext dbContext, SpaceId spaceId)
        {
            // Under SQL Server, UPDLOCK keeps update locks on the rows read until the surrounding
            // transaction ends, so a concurrent save running this query for the same space waits;
            // the Target scope filter is composed over the raw query.
            return dbContext.Set<TagSet>()
                .FromSqlInterpolated(
                    $"SELECT * FROM [TagSet] WITH (UPDLOCK) WHERE [SpaceId] = {spaceId.Value}")
                .Where(ts => ts.Scopes.Contains(TagSetScopes.Target))
                .ToList();
        }

        async Task<List<TagSet>> LoadAllTargetTagSetsAsync(
            DbContext dbContext, SpaceId spaceId, CancellationToken cancellationToken)
        {
            return await dbContext.Set<TagSet>()
                .FromSqlInterpolated(
                    $"SELECT * FROM [TagSet] WITH (UPDLOCK) WHERE [SpaceId] = {spaceId.Value}")
                .Where(ts => ts.Scopes.Contains(TagSetScopes.Target))
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Creates any missing tags in the default tag set so that roles
        /// can be synced as tags without requiring manual tag management.
        /// </summary>
        void EnsureTagsExist(DbContext dbContext, List<TagSet> allTagSets, HashSet<string> roleNames, SpaceId spaceId)
        {
            var existingTagNames = allTagSets
                .SelectMany(ts => ts.Tags)
                .Select(t => t.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A role counts as existing if any target-scoped tag set already has a tag of that
            // name, in any case, so only fully unknown names create tags.
            var missingRoles = roleNames.Where(r => !existingTagNames.Contains(r)).ToList();
            if (missingRoles.Count == 0)
                return;

            // The default set is found by an exact, case-sensitive name match.
            var defaultTagSet = allTagSets.FirstOrDefault(ts => ts.Name == "[System] Target Tags");

            if (defaultTagSet == null)
            {
                Log.Information("Default Target Tags TagSet not found for space {SpaceId}, creating it now", spaceId);
                defaultTagSet = CreateDefaultTagSet(dbContext, spaceId);
                // Adding the new set to the caller's list lets BuildTagLookup see the tags about
                // to be added to it.
                allTagSets.Add(defaultTagSet);
            }

            // One block of IDs covers all missing roles, and nextIds[i] is paired with
            // missingRoles[i] below.
            var nextIds = AllocateTagIds(dbContext, missingRoles.Count);

            for (var i = 0; i < missingRoles.Count; i++)
            {
                defaultTagSet.AddTag(nextIds[i], missingRoles[i], null, "#333333", 0);
            }
        }

        async Task EnsureTagsExistAsync(
            DbContext dbContext, List<TagSet> allTagSets, HashSet<string> roleNames,
            SpaceId spaceId, CancellationToken cancellationToken)
        {
            var existingTagNames = allTagSets
                .SelectMany(ts => ts.Tags)
                .Select(t => t.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var missingRoles = roleNames.Where(r => !existingTagNames.Contains(r)).ToList();
            if (missingRoles.Count == 0)
                return;

            var defaultTagSet = allTagSets.FirstOrDefault(ts => ts.Name == "[System] Target Tags");

            if (defaultTagSet == null)
            {
                Log.Information("Default Target Tags TagSet not found for space {SpaceId}, creating it now", spaceId);
                defaultTagSet = await CreateDefaultTagSetAsync(dbContext, spaceId, cancellationToken);
                allTagSets.Add(defaultTagSet);
            }

            // Mirrors EnsureTagsExist, awaiting the tag set creation and ID allocation.
            var nextIds = await AllocateTagIdsAsync(dbContext, missingRoles.Count, cancellationToken);

            for (var i = 0; i < missingRoles.Count; i++)
            {
                defaultTagSet.AddTag(nextIds[i], missingRoles[i], null, "#333333", 0);
            }
        }

        /// <summary>
        /// Calls the GetNextKeyBlock stored procedure with blockSize=N to
        /// allocate N contiguous ID values in a single round-trip.
        /// Returns the ID strings in the form "Tags-{long}", in allocation order.
        /// </summary>
        string[] AllocateTagIds(DbContext dbContext, int count)
        {
            // The procedure's single returned value is treated as the last key of the block.
            // Example: count 3 and a returned 42 give a start of 40, so IDs Tags-40, Tags-41 and
            // Tags-42. Single throws unless exactly one row comes back.
            var startValue = dbContext.Database
                .SqlQuery<long>($"EXEC GetNextKeyBlock @collectionName = N'Tag', @blockSize = {count}")
                .AsEnumerable()
                .Single() - count + 1;

            var ids = new string[count];
            for (var i = 0; i < count; i++)
                ids[i] = $"Tags-{startValue + i}";
            return ids;
        }

        async Task<string[]> AllocateTagIdsAsync(DbContext dbContext, int count, CancellationToken cancellationToken)
        {
            // Same block arithmetic as AllocateTagIds, materialised with ToListAsync before
            // Single.
            var startValue = (await dbContext.Database
                .SqlQuery<long>($"EXEC GetNextKeyBlock @collectionName = N'Tag', @blockSize = {count}")
                .ToListAsync(cancellationToken))
                .Single() - count + 1;

            var ids = new string[count];
            for (var i = 0; i < count; i++)
                ids[i] = $"Tags-{startValue + i}";
            return ids;
        }

        /// <summary>
        /// Builds a case-insensitive lookup from tag name to Tag entity, scoped to
        /// only the tags needed for the given role names.
        /// </summary>
        Dictionary<string, Tag> BuildTagLookup(List<TagSet> allTagSets, HashSet<string> roles)
        {
            var lookup = new Dictionary<string, Tag>(StringComparer.OrdinalIgnoreCase);

            foreach (var tagSet in allTagSets)
            {
                foreach (var tag in tagSet.Tags)
                {
                    // When several tag sets hold a tag of the same name, the one from the earliest
                    // set in list order wins, since later matches are skipped by the ContainsKey
                    // check.
                    if (roles.Contains(tag.Name, StringComparer.OrdinalIgnoreCase) && !lookup.ContainsKey(tag.Name))
                        lookup[tag.Name] = tag;
                }
            }

            return lookup;
        }

        /// <summary>
        /// Replaces all Target-scoped tags on the deployment target with tags that
        /// exactly match the target's Roles collection.
        /// Logs a warning when a role has no corresponding tag &mdash; this should
        /// not happen after EnsureTagsExist has run.
        /// </summary>
        void SyncTargetTags(DeploymentTarget target, HashSet<string> roles, Dictionary<string, Tag> tagLookup)
        {
            // Roles without a tag are logged and left out of the new tag list rather than failing
            // the save.
            var missingRoles = roles.Where(r => !tagLookup.ContainsKey(r)).ToList();
            if (missingRoles.Count > 0)
                Log.Warning("Cannot sync roles to tags for DeploymentTarget {TargetId}. Missing tags for roles: {MissingRoles}",
                    target.Id, string.Join(", ", missingRoles));

            // Each TargetTag carries the tag's canonical ID and the role name as spelled in Roles,
            // not the tag's own casing.
            var tagsToApply = roles
                .Where(role => tagLookup.ContainsKey(role))
                .Select(role => new TargetTag(target.Id, tagLookup[role].CanonicalId.Value, role))
                .ToArray();

            // The new array replaces the target's tags, so tags whose names are no longer in Roles
            // are dropped.
            target.ChangeTags(tagsToApply);
        }

        /// <summary>
        /// Creates the default "[System] Target Tags" TagSet for a space.
        /// Called lazily the first time roles need syncing for a space that doesn't have one yet.
        /// </summary>
        TagSet CreateDefaultTagSet(DbContext dbContext, SpaceId spaceId)
        {
            var tagSetsBySpace = dbContext.Set<TagSet>();

            // All tag sets stored for the space are read, whatever their scope, to place the new
            // set after them. Example: a highest SortOrder of 4 gives the new set 5; a space with
            // none gives 1.
            var existing = tagSetsBySpace
                .Where(ts => ts.SpaceId == spaceId)
                .ToList();

            var maxSortOrder = existing.Any() ? existing.Max(ts => ts.SortOrder) : 0;

            // With a block size of 1 the returned value is itself the key for the new tag set.
            var nextKey = dbContext.Database
                .SqlQuery<long>($"EXEC GetNextKeyBlock @collectionName = N'TagSet', @blockSize = 1")
                .AsEnumerable()
                .Single();

            var tagSetId = $"TagSets-{nextKey}";

            var defaultTagSet = new TagSet(
                spaceId,
                tagSetId.ToTagSetId(),
                "[System] Target Tags",
                TagSetTypes.MultiSelect,
                new[] { TagSetScopes.Target },
                maxSortOrder + 1);
            defaultTagSet.ChangeDescription("Default tag set for deployment target tags");
            defaultTagSet.MarkAsSystem();

            // Registered as Added, so the tag set is inserted by the save this interceptor is
            // running in.
            dbContext.Set<TagSet>().Add(defaultTagSet);

            return defaultTagSet;
        }

        async Task<TagSet> CreateDefaultTagSetAsync(DbContext dbContext, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var tagSetsBySpace = dbContext.Set<TagSet>();

            // Mirrors CreateDefaultTagSet, awaiting the sort-order query and the key allocation.
            var existing = await tagSetsBySpace.Where(ts => ts.SpaceId == spaceId).ToListAsync(cancellationToken);

            var maxSortOrder = existing.Any() ? existing.Max(ts => ts.SortOrder) : 0;

            var tagSetId = $"TagSets-" + (await dbContext.Database
                .SqlQuery<long>($"EXEC GetNextKeyBlock @collectionName = N'TagSet', @blockSize = 1")
                .ToListAsync(cancellationToken))
                .Single();

            var defaultTagSet = new TagSet(
                spaceId,
                tagSetId.ToTagSetId(),
                "[System] Target Tags",
                TagSetTypes.MultiSelect,
                new[] { TagSetScopes.Target },
                maxSortOrder + 1);
            defaultTagSet.ChangeDescription("Default tag set for deployment target tags");
            defaultTagSet.MarkAsSystem();

            dbContext.Set<TagSet>().Add(defaultTagSet);

            return defaultTagSet;
        }

    }
}
