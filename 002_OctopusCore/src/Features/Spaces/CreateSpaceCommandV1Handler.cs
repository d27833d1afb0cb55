/*
 * Creates a space and seeds it with its default records. It first rejects the request if the
 * licence allows no more spaces, if a second default space would result, or if the name is taken.
 * It then inserts and saves the space row and derives a space-scoped executor with all
 * permissions. Through that executor it adds a space-managers team and its role grants, retention
 * policies, a default lifecycle, a project group, built-in package and release feeds, a machine
 * policy, a target tag set and worker pools. Finally it publishes a space-added domain event and
 * returns the resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuiltInReleaseFeed;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Features.Retention;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Features.Spaces.Mapping;
using Octopus.Core.Features.Teams;
using Octopus.Core.Features.Users;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Spaces;

/// <summary>
/// Dependencies come through the primary constructor. spaceCreationQueryExecutor is unscoped and
/// serves the cross-space checks and the space insert; Handle derives a space-scoped copy from it
/// once the space exists.
/// </summary>
public class CreateSpaceCommandV1Handler(
    ILicenseChecker licenseChecker,
    IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore,
    IOctopusQueryExecutor spaceCreationQueryExecutor,
    ISpacesCache spacesCache,
    IMemoryCache memoryCache,
    IDomainEventBroker domainEventBroker,
    IOctopusPrincipalProvider principalProvider,
    IEventStore eventStore,
    IDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
    IMachinePolicyFactory machinePolicyFactory,
    IdExistenceChecker existenceChecker,
    IIdAllocator idAllocator,
    IOctopusDbContextProvider dbContextProvider,
    ISlugProvider<WorkerPool, string> workerPoolSlugProvider,
    ISlugProvider<ProjectGroup, string> projectGroupSlugProvider,
    IDocumentStore<TagSet, string> tagSetStore)
    : IHandleCommand<CreateSpaceCommandV1, CreateSpaceResponseV1>
{
    /// <summary>
    /// Key under which GetAndCacheLicenceLimit stores the effective retention limit; the entry
    /// expires five minutes after its last access.
    /// </summary>
    readonly string licenseCacheKey = "SpaceRetentionLicenseLimit";

    /// <summary>
    /// Every seeding step needs the id and Space returned by CreateSpace, so the checks and
    /// CreateSpace must come first. Each later block is wrapped in its own tracing activity.
    /// </summary>
    public async Task<CreateSpaceResponseV1> Handle(CreateSpaceCommandV1 command, CancellationToken cancellationToken)
    {
        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.InitialChecks"))
        {
            // Runs before any id is allocated or row written, so a rejected request leaves nothing
            // behind.
            if (!licenseChecker.CanSafelyAddSpaces(1))
            {
                throw new DomainException("You cannot create another space. This would exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }

            // IsDefault is nullable, and only an explicit true triggers the single-default check.
            // Null and false skip it, and CreateSpace stores null as false.
            if (command.IsDefault == true)
            {
                if (await spaceCreationQueryExecutor.Query<Space>().Where(x => x.IsDefault).AnyAsync(cancellationToken))
                {
                    throw new DomainException("Creating this space would result in more than one default space.");
                }
            }

            // Exact name equality, queried over all spaces through the unscoped executor.
            async Task<bool> CheckIfSpaceWithSameNameExists(string name) => await spaceCreationQueryExecutor.Query<Space>().Where(s => s.Name == name).AnyAsync(cancellationToken);

            if (await CheckIfSpaceWithSameNameExists(command.Name))
            {
                throw new DomainException("A space with this name already exists. Please choose a different name.");
            }
        }

        // CreateSpace saves the space before returning, so the records inserted below can refer to
        // a space that already exists.
        var (id, space) = await CreateSpace(command, cancellationToken);
        // All later InsertAsync calls go through this executor unless a block switches to a
        // document store or a system runner.
        var spaceScopedQueryExecutor = spaceCreationQueryExecutor.AsUserWithAllPermissions().ForSpace(space);

        // Creates the new team, inserts it, and records its audit event. It then grants the
        // space-manager role to that team and to every existing team listed in SpaceManagersTeams.
        async Task<ConfigurableTeam> CreateSpaceManagersTeam()
        {
            using var activity = ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.SetUpSpaceManagerTeams");
            // The team id is derived from the space id, so it can be computed from the space id
            // alone without an allocator.
            var teamId = Team.SpaceManagersTeamIdFor(id).ToTeamId();
            // The callback reports no clash for any candidate, so the slug comes straight from the
            // fixed team name without a lookup.
            var teamSlug = SlugGenerator.GenerateSlug(Team.SpaceManagerTeamName, _ => false);
            var team = new ConfigurableTeam(id, teamId, Team.SpaceManagerTeamName, teamSlug, null);
            // Member ids are validated against the new space before the team's membership is
            // changed or the team is inserted.
            ChangeMembersQueries.EnsureUsersExist(existenceChecker, command.SpaceManagersTeamMembers, nameof(command.SpaceManagersTeamMembers), id);
            team.ChangeMembers(command.SpaceManagersTeamMembers);
            await spaceScopedQueryExecutor.InsertAsync(team, cancellationToken);
            await RecordSpaceManagerTeamCreatedEvent(id, team, cancellationToken);
            await MakeTeamSpaceManager(spaceScopedQueryExecutor, space, team, cancellationToken);
            // Requested teams are loaded across all partitions because they may be system-scoped
            // rather than in this space. MakeTeamSpaceManager then rejects any team that belongs
            // to a different space.
            var adminTeams = (await spaceCreationQueryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).LoadManyRequiredAsync<Team, string>(command.SpaceManagersTeams, cancellationToken)).ToList();
            foreach (var adminTeam in adminTeams)
            {
                await MakeTeamSpaceManager(spaceScopedQueryExecutor, space, adminTeam, cancellationToken);
            }

            return team;
        }

        var spaceManagersTeam = await CreateSpaceManagersTeam();

        // The limit is read once here and used both for the lifecycle's release retention and for
        // the built-in feed's unreleased-package cleanup.
        var licenseLimit = GetAndCacheLicenceLimit();

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultTentacleRetention"))
        {
            var tentacleRetentionPolicyId = await spaceScopedQueryExecutor.AllocateIdAsync<SpaceDefaultLifecycleTentacleRetentionPolicy, string>(cancellationToken);
            var retentionPeriodForTentacle = SpaceDefaultLifecycleTentacleRetentionPolicy.Default(id, tentacleRetentionPolicyId);
            // Inserted through a system runner, a separate elevation from the all-permissions
            // executor; the runbook policy below does the same.
            await spaceScopedQueryExecutor.AsSystemRunner("Only the system can create new default policies").InsertAsync(retentionPeriodForTentacle, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultReleaseRetention"))
        {
            var releaseRetentionPolicyId = await spaceScopedQueryExecutor.AllocateIdAsync<SpaceDefaultLifecycleReleaseRetentionPolicy, string>(cancellationToken);
            var retentionPeriodForRelease = SpaceDefaultLifecycleReleaseRetentionPolicy.Default(id, releaseRetentionPolicyId);
            await spaceScopedQueryExecutor.AsSystemRunner("Only the system can create new default policies").InsertAsync(retentionPeriodForRelease, cancellationToken);
        }

        RetentionPolicy retentionLimit;
        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultLifecycle"))
        {
            // A required load, so a missing "retention-default" document fails here, before the
            // lifecycle is built.
            var defaultRetentionConfiguration = spaceScopedQueryExecutor.LoadRequired<RetentionDefaultConfiguration>("retention-default");
            // ShouldKeepForever selects the default release policy. Otherwise the quantity and
            // unit pass through: a result of 30 Days becomes CountBasedReleaseRetentionPolicy(30,
            // Days).
            retentionLimit = EffectiveRetention.DetermineRetentionPeriod(licenseLimit, defaultRetentionConfiguration);
            var lifecycleId = await spaceScopedQueryExecutor.AllocateIdAsync<Lifecycle, string>(cancellationToken);
            var name = "Default Lifecycle";
            var slug = "default-lifecycle";
            var lifecycle = new Lifecycle(id, lifecycleId.ToLifecycleId(), name, slug)
            {
                ReleaseRetentionPolicy = retentionLimit.ShouldKeepForever ? ReleaseRetentionPolicy.Default() : new CountBasedReleaseRetentionPolicy(retentionLimit.QuantityToKeep, retentionLimit.Unit)
            };
            await spaceScopedQueryExecutor.InsertAsync(lifecycle, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultProjectGroup"))
        {
            // The id comes from the project group document store. The group is then added through
            // that store with command options copied from the scoped executor's partitions, so it
            // lands in the new space.
            var projectGroupId = await projectGroupDocumentStore.AllocateId(cancellationToken);
            // The project group's slug is derived from its name, "Default Project Group", and is
            // made unique within the new space.
            var slug = await projectGroupSlugProvider.DeriveSlugFromName("Default Project Group", SlugScoping.ForSpace<ProjectGroup>(id), cancellationToken);
            var defaultProjectGroup = new ProjectGroup(projectGroupId, id, "Default Project Group", slug);
            await projectGroupDocumentStore.Add(defaultProjectGroup, CommandOptions.ForSpaceContext(spaceScopedQueryExecutor.QueryContext.SpacePartitionsDefinition).AsUserWithAllPermissions(), cancellationToken);

            var feedId = await spaceScopedQueryExecutor.AllocateIdAsync<Feed, string>(cancellationToken);
            // The cast exposes ChangeDeleteUnreleasedPackagesAfterDays, which the next step needs
            // and which is not reachable through the general feed configuration.
            var feed = (Octopus.Core.Model.Feeds.BuiltInFeed)BuiltInPackageRepository.FeedConfiguration(id, feedId.ToFeedId());
            // Set the feed unreleased packages based on the license limit
            if (retentionLimit.Unit == RetentionPolicyUnit.Days)
            {
                // Only a day-based limit changes the feed: 30 Days deletes unreleased packages
                // after 30 days. Limits in other units leave the feed as FeedConfiguration built
                // it.
                feed.ChangeDeleteUnreleasedPackagesAfterDays(retentionLimit.QuantityToKeep);
            }

            await spaceScopedQueryExecutor.InsertAsync(feed, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateReleaseFeed"))
        {
            var releaseFeedId = await spaceScopedQueryExecutor.AllocateIdAsync<Feed, string>(cancellationToken);
            // The release feed gets its own feed id, separate from the package feed allocated
            // above.
            var releaseFeed = BuiltInReleaseRepository.FeedConfiguration(id, releaseFeedId.ToFeedId());
            await spaceScopedQueryExecutor.InsertAsync(releaseFeed, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultMachinePolicy"))
        {
            // The factory builds the policy for this space, and the handler inserts it through the
            // scoped executor.
            var machinePolicy = await machinePolicyFactory.CreateDefaultForSpace(id, cancellationToken);
            await spaceScopedQueryExecutor.InsertAsync(machinePolicy, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultTargetTagSet"))
        {
            var tagSetId = await tagSetStore.AllocateId(cancellationToken);
            // Created in the new space as a multi-select tag set scoped to targets; MarkAsSystem
            // then flags it as a system tag set.
            var tagSet = new TagSet(
                id,
                tagSetId.ToTagSetId(),
                "[System] Target Tags",
                TagSetTypes.MultiSelect,
                [TagSetScopes.Target],
                0);
            tagSet.ChangeDescription("Default tag set for deployment target tags");
            tagSet.MarkAsSystem();

            // Added through the tag set store, with partitions taken from the scoped executor, as
            // with the project group.
            await tagSetStore.Add(tagSet, CommandOptions.ForSpaceContext(spaceScopedQueryExecutor.QueryContext.SpacePartitionsDefinition).AsUserWithAllPermissions(), cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultWorkerPools"))
        {
            var workerPools = new List<WorkerPool>();

            // When dynamic workers are enabled, the dynamic pools are added instead of the static
            // pool, not alongside it.
            if (dynamicWorkerConfigurationStore.IsEnabled)
            {
                workerPools.AddRange(await CreateDefaultDynamicPools(space, cancellationToken));
            }
            else
            {
                var defaultPoolId = await idAllocator.AllocateIdAsync<WorkerPool, string>(cancellationToken);
                workerPools.Add(new StaticWorkerPool(
                    defaultPoolId,
                    id,
                    "Default Worker Pool",
                    "default-worker-pool",
                    "Default pool of workers",
                    true,
                    0));
            }

            // All pools built in this block are inserted in one call.
            await spaceScopedQueryExecutor.InsertManyAsync(workerPools, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultRetentionPolicies"))
        {
            // The id is built from a prefix and the space id rather than allocated, so each
            // space's package cache policy has an id derivable from the space id.
            var packageCachePolicy = new SpaceDefaultMachinePackageCacheRetentionPolicy(
                id,
                $"{RetentionPolicyBase.MachinePackageCacheIdPrefix}-{id}",
                "Default Machine Package Cache Retention Policy",
                MachinePackageCacheRetentionStrategy.Quantities,
                2,
                MachinePackageCacheRetentionUnit.Items,
                -1,
                MachinePackageCacheRetentionUnit.Items);
            await spaceScopedQueryExecutor.InsertAsync(packageCachePolicy, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateDefaultRunbookRetentionPolicy"))
        {
            var runbookRetentionPolicyId = await spaceScopedQueryExecutor.AllocateIdAsync<SpaceDefaultRunbookRetentionPolicy, string>(cancellationToken);
            // A count-based policy named "Default" that keeps 100 items.
            var policy = SpaceDefaultRunbookRetentionPolicy.CreateCountPolicy(
                id,
                runbookRetentionPolicyId,
                "Default",
                100,
                Octopus.Core.Model.Retention.RetentionUnit.Items);
            await spaceScopedQueryExecutor.AsSystemRunner("Space default retention policies can only be created by system").InsertAsync(policy, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.PublishSpaceAddedDomainEvent"))
        {
            // Published only after every default record is inserted, carrying the current
            // principal's user id.
            var spaceAddedEvent = new SpaceAddedDomainEvent(space, principalProvider.UserId);
            await domainEventBroker.Publish(spaceAddedEvent, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateResourceAndReturnResponse"))
        {
            // The response lists the requested teams followed by the newly created space-managers
            // team id.
            var resource = space.ToSpaceResource(command.SpaceManagersTeamMembers, [.. command.SpaceManagersTeams, spaceManagersTeam.Id]);
            return new CreateSpaceResponseV1(resource);
        }
    }

    /// <summary>
    /// Allocates the space id and picks or generates the slug. It then applies the optional
    /// description and task-queue state, inserts and saves the space, marks the spaces cache stale,
    /// and records the creation event.
    /// </summary>
    async Task<(SpaceId id, Space space)> CreateSpace(CreateSpaceCommandV1 command, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.CreateSpace");

        var spaceId = (await spaceCreationQueryExecutor.AllocateIdAsync<Space, string>(cancellationToken)).ToSpaceId();
        // A slug supplied by the caller is used as given. A null slug is generated from the name
        // and checked for uniqueness against existing spaces.
        var slug = command.Slug ?? await GenerateSlug(command.Name, cancellationToken);

        var space = new Space(spaceId, command.Name, slug, command.IsDefault ?? false);
        if (command.Description != null)
        {
            space.ChangeDescription(command.Description);
        }

        // Stop or start is called only when the requested state differs from the new space's
        // initial state.
        if (command.TaskQueueStopped != null)
        {
            var taskQueueStopped = (bool)command.TaskQueueStopped;
            if (taskQueueStopped != space.TaskQueueStopped)
            {
                if (taskQueueStopped)
                {
                    space.StopTaskQueue();
                }
                else
                {
                    space.StartTaskQueue();
                }
            }
        }

        await spaceCreationQueryExecutor.InsertAsync(space, cancellationToken);

        // Saving here persists the space before Handle inserts records through the space-scoped
        // executor.
        await (await dbContextProvider.GetAsync(cancellationToken)).SaveChangesAsync(cancellationToken);

        // Marking the cache stale after the save lets later cache reads pick up the new space.
        spacesCache.MarkAsStale();
        await RecordSpaceCreatedEvent(space, cancellationToken);

        return (spaceId, space);
    }

    /// <summary>
    /// With pool templates enabled, each template gets an allocated id and a slug derived from its
    /// name, unique within the space. Otherwise two hosted pools are built, with Windows flagged as
    /// the default and returned first.
    /// </summary>
    async Task<WorkerPool[]> CreateDefaultDynamicPools(Space space, CancellationToken cancellationToken)
    {
        if (dynamicWorkerConfigurationStore.IsPoolTemplatesEnabled)
        {
            // The async projection allocates ids and slugs one template at a time; ToArrayAsync
            // collects the pools in template order.
            return await dynamicWorkerConfigurationStore
                .GetPoolTemplates()
                .ToAsyncEnumerable()
                .Select(async (t, ct) =>
                {
                    var workerPoolId = await idAllocator.AllocateIdAsync<WorkerPool, string>(ct);
                    var slug = await workerPoolSlugProvider.DeriveSlugFromName(t.Name, SlugScoping.ForSpace<WorkerPool>(space.Id.ToSpaceId()), ct);

                    return t.CreateDynamicPool(workerPoolId, space, slug);
                })
                .ToArrayAsync(cancellationToken: cancellationToken);
        }

        var defaultUbuntu = CreateDynamicPool(space, "Ubuntu");
        var defaultWindows = CreateDynamicPool(space, "Windows", isDefault: true);
        return [defaultWindows, defaultUbuntu];
    }

    /// <summary>
    /// Names are derived from os: "Windows" gives "Hosted Windows", the slug "hosted-windows", and
    /// "WindowsDefault" as the sixth argument. The id comes from the synchronous allocator.
    /// </summary>
    WorkerPool CreateDynamicPool(Space space, string os, bool isDefault = false) =>
        new Octopus.Core.Model.WorkerPools.DynamicWorkerPool(
            idAllocator.AllocateId<WorkerPool, string>(),
            space.Id.ToSpaceId(),
            "Hosted " + os,
            "hosted-" + os.ToLower(),
            "Default pool of " + os + " workers from the Dynamic Worker service",
            os + "Default",
            isDefault,
            0);

    /// <summary>
    /// Grants the space-manager role by inserting a ScopedUserRole that links the team to
    /// "userroles-spacemanager" in this space, then records an audit event for it. Teams from
    /// another space are rejected before any id is allocated.
    /// </summary>
    async Task MakeTeamSpaceManager(IOctopusQueryExecutor spaceScopedQueryExecutor, Space space, Team team, CancellationToken cancellationToken)
    {
        EnsureTeamIsInSpaceOrSystemScoped(space, team);
        var spaceId = space.Id.ToSpaceId();
        var userRoleId = await spaceScopedQueryExecutor.AllocateIdAsync<ScopedUserRole, string>(cancellationToken);
        var scopedUserRole = new ScopedUserRole(userRoleId, spaceId, "userroles-spacemanager", team.Id.ToTeamId());
        await spaceScopedQueryExecutor.InsertAsync(scopedUserRole, cancellationToken);
        await eventStore.StoreAsync(
            Event
                .Build(EventCategory.Created, spaceId)
                .Append(typeof(ScopedUserRole).DisplayName())
                .Append(" ")
                .AppendReference(scopedUserRole.Name, scopedUserRole.Id)
                .Append(" was created")
                .ForModel(scopedUserRole),
            cancellationToken);
    }

    /// <summary>
    /// Ensures the team is either in the space or system-scoped.
    /// </summary>
    static void EnsureTeamIsInSpaceOrSystemScoped(Space space, Team team)
    {
        // A null SpaceId marks a system-scoped team, which is accepted.
        if (team.SpaceId == null)
        {
            return;
        }

        // A team in the new space is accepted; any other space id falls through to the exception,
        // which carries the team id and both space ids.
        if (team.SpaceId == space.Id.ToSpaceId())
        {
            return;
        }

        throw new DomainException("The given team is not in the required space.")
            .WithData("TeamId", team.Id)
            .WithData("ActualSpaceId", team.SpaceId)
            .WithData("RequiredSpaceId", space.Id);
    }

    /// <summary>
    /// Unlike the team and role events, this event is built without a space id.
    /// </summary>
    async Task RecordSpaceCreatedEvent(Space space, CancellationToken cancellationToken)
    {
        await eventStore.StoreAsync(
            Event
                .Build(EventCategory.Created)
                .Append(space.GetType().DisplayName())
                .Append(" ")
                .AppendReference(space.Name, space.Id)
                .Append(" was created"),
            cancellationToken);
    }

    /// <summary>
    /// Records the team's creation against the new space id and attaches the team as the event's
    /// model.
    /// </summary>
    async Task RecordSpaceManagerTeamCreatedEvent(SpaceId id, Team spaceManagersTeam, CancellationToken cancellationToken)
    {
        await eventStore.StoreAsync(
            Event
                .Build(EventCategory.Created, id)
                .Append(typeof(Team).DisplayName())
                .Append(" ")
                .AppendReference(spaceManagersTeam.Name, spaceManagersTeam.Id)
                .Append(" was created")
                .ForModel(spaceManagersTeam),
            cancellationToken);
    }

    /// <summary>
    /// SlugGenerator derives candidates from the name and asks CheckIfSpaceWithSameSlugExists about
    /// each one; the accepted candidate is converted to a SpaceSlug.
    /// </summary>
    async Task<SpaceSlug> GenerateSlug(string name, CancellationToken cancellationToken)
        => (await SlugGenerator.GenerateSlugAsync(name, CheckIfSpaceWithSameSlugExists, cancellationToken)).ToSpaceSlug();

    /// <summary>
    /// Compares against every space's slug through the unscoped executor.
    /// </summary>
    Task<bool> CheckIfSpaceWithSameSlugExists(string slug, CancellationToken cancellationToken) => spaceCreationQueryExecutor.Query<Space>().Where(s => s.Slug == slug.ToSpaceSlug()).AnyAsync(cancellationToken);

    /// <summary>
    /// Recomputes the limit from the licence on every call and overwrites the cache entry, so the
    /// returned value never comes from the cache. The entry counts as size 1 and slides for five
    /// minutes.
    /// </summary>
    RetentionLicenseLimit GetAndCacheLicenceLimit()
    {
        using var activity = ActivitySources.Default.StartActivity("CreateSpaceCommandV1Handler.GetAndCacheLicenceLimit");

        var license = licenseChecker.GetLicenseLimits().GetEffectiveRetentionLicenseLimit();

        memoryCache.Set(licenseCacheKey, license,
            new MemoryCacheEntryOptions
            {
                Size = 1,
                SlidingExpiration = TimeSpan.FromMinutes(5)
            });

        return license;
    }
}
