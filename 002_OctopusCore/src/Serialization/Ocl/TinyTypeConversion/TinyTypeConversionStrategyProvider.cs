using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.TinyTypes;
using Serilog;
using RunbookId = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookId;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

/// <summary>
/// This implementation is responsible for workout out what strategies to use for conversion of names and ids
/// and returning the functions to do that conversion on demand.
/// </summary>
public partial class TinyTypeConversionStrategyProvider : ITinyTypeConversionStrategyProvider
{
    ///<summary>
    ///Any tinytypes here should also be added to the switch statement in <see cref="TinyTypeConversionResolver.Resolve"/>
    ///</summary>
    static readonly IEnumerable<Type> SupportedTinyTypes = new[]
    {
        typeof(AccountIdOrName),
        typeof(PlatformHubAccountIdOrName),
        typeof(ChannelIdOrName),
        typeof(DeploymentEnvironmentIdOrName),
        typeof(SpacePrefixedDeploymentEnvironmentIdOrName),
        typeof(DeploymentEnvironmentId),
        typeof(FeedIdOrName),
        typeof(ProjectIdOrName),
        typeof(TagCanonicalIdOrName),
        typeof(TeamIdOrName),
        typeof(WorkerPoolIdOrName),
        typeof(LifecycleIdOrName),
        typeof(DeploymentTargetIdOrName),
        typeof(RunbookId)
    };

    readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
    readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
    readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
    readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
    readonly ILogger logger;

    public TinyTypeConversionStrategyProvider(
        IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
        IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
        IReadOnlyDocumentStore<Team, string> teamDocumentStore,
        IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
        IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
        ILogger logger)
    {
        this.accountDocumentStore = accountDocumentStore;
        this.platformHubAccountDocumentStore = platformHubAccountDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.feedDocumentStore = feedDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.teamDocumentStore = teamDocumentStore;
        this.workerPoolDocumentStore = workerPoolDocumentStore;
        this.tagSetDocumentStore = tagSetDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.runbookDocumentStore = runbookDocumentStore;
        this.logger = logger;
    }

    public async Task<TinyTypeConversionFunc> SelectConversionStrategy(
        TinyType<string> entityId,
        TinyTypeConversionStrategy conversionStrategy,
        TinyTypeConversionIdentifiers identifiers,
        CancellationToken cancellationToken)
    {
        // This runs before the lookups are loaded, because LoadLookups skips the runbook store
        // entirely when runbooks live in Git. ResolveUsingLookups then needs the same flag to pass
        // runbook ids through.
        var gitRunbooks = await ContainsGitRunbookId(entityId, identifiers, cancellationToken);

        var lookups = LoadLookups(entityId, identifiers, conversionStrategy, gitRunbooks);

        // The lookups are captured once here. Every conversion made through the returned function
        // reads the same snapshot, so documents added after this call are not seen.
        TinyTypeConversionFunc conversion = (tinyType, current) => ResolveUsingLookups(current, tinyType, lookups, gitRunbooks);

        return conversion;
    }

    async Task<bool> ContainsGitRunbookId(TinyType<string> entityId, TinyTypeConversionIdentifiers identifiers, CancellationToken cancellationToken)
    {
        if (identifiers.Identifiers.ContainsKey(typeof(RunbookId)))
        {
            // This should never happen if programming was followed
            if (entityId is not ProjectId projectId)
            {
                // A RunbookId is only resolvable inside a project, since runbooks are loaded per
                // project. Any other owning entity means the identifiers were gathered wrongly.
                throw new InvalidOperationException($"Runbook references should only exist in the context of a project but found a usage in {entityId}. This should never happen.");
            }

            // The project is loaded only when runbook ids are present, so files without runbook
            // references never pay for this read.
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            if (project.PersistenceSettings.HasRunbooksInGit())
            {
                return true;
            }
        }

        return false;
    }

    // These functions are used to apply the right strategy when querying the DB for lookups
    static IDictionary<string, string> IdToNameLookup(IEnumerable<IDocument> documents, Type type)
    {
        // ToDictionary throws ArgumentException on a duplicate key. Two documents with the same
        // id, name or slug in the loaded set would make the whole lookup load fail rather than
        // pick one.
        return documents.ToDictionary(d => d.Id, ResolveName);
    }

    static IDictionary<string, string> NameToIdLookup(IEnumerable<IDocument> documents, Type type)
    {
        return documents.ToDictionary(ResolveName, d => d.Id);
    }

    static IDictionary<string, string> IdToSlugLookup(IEnumerable<IDocument> documents, Type type)
    {
        // For SpacePrefixedDeploymentEnvironmentIdOrName both sides carry the space, e.g.
        // "Spaces-1/Environments-2" maps to "Spaces-1/production". This keeps environments from
        // different spaces with the same slug from colliding.
        return documents.ToDictionary(d => ResolveIdWithSpace(d, type), d => ResolveSlugWithSpace(d, type));
    }

    static IDictionary<string, string> SlugToIdLookup(IEnumerable<IDocument> documents, Type type)
    {
        return documents.ToDictionary(d => ResolveSlugWithSpace(d, type), d => ResolveIdWithSpace(d, type));
    }

    static IDictionary<string, string> NameToSlugLookup(IEnumerable<IDocument> documents, Type type)
    {
        // The keys and values both come from the name and slug, so no id is involved. Tags map
        // canonical name to canonical name, because ResolveSlug returns the canonical name for
        // tags too.
        return documents.ToDictionary(ResolveName, ResolveSlug);
    }

    /// <summary>
    /// Returns a data structure that maps one identify to another based on the supplied conversion strategy
    /// </summary>
    /// <remarks>The data structure returned here should be a dictionary so we can quickly lookup the value</remarks>
    static Func<IEnumerable<IDocument>, Type, IDictionary<string, string>> GetLookupDictionary(TinyTypeConversionStrategy conversionStrategy) =>
        conversionStrategy switch
        {
            TinyTypeConversionStrategy.NameToId => NameToIdLookup,
            TinyTypeConversionStrategy.IdToName => IdToNameLookup,
            TinyTypeConversionStrategy.IdToSlug => IdToSlugLookup,
            TinyTypeConversionStrategy.SlugToId => SlugToIdLookup,
            TinyTypeConversionStrategy.NameToSlug => NameToSlugLookup,
            _ => throw new ArgumentOutOfRangeException(nameof(conversionStrategy), conversionStrategy, null),
        };

    static Func<IEnumerable<Runbook>, IDictionary<string, string>> GetRunbookLookupDictionary(TinyTypeConversionStrategy conversionStrategy)
        => conversionStrategy switch
        {
            TinyTypeConversionStrategy.NameToId => runbooks => runbooks.ToDictionary(wp => wp.Name, wp => wp.Id.ToLegacyStringId()),
            TinyTypeConversionStrategy.IdToName => runbooks => runbooks.ToDictionary(wp => wp.Id.ToLegacyStringId(), wp => wp.Name),
            TinyTypeConversionStrategy.IdToSlug => runbooks => runbooks.ToDictionary(wp => wp.Id.ToLegacyStringId(), wp => wp.Slug),
            TinyTypeConversionStrategy.SlugToId => runbooks => runbooks.ToDictionary(wp => wp.Slug, wp => wp.Id.ToLegacyStringId()),
            TinyTypeConversionStrategy.NameToSlug => runbooks => runbooks.ToDictionary(wp => wp.Name, wp => wp.Slug),
            _ => throw new ArgumentOutOfRangeException(nameof(conversionStrategy), conversionStrategy, null),
        };

    /// <summary>
    /// Lookups must see every document regardless of the caller's permissions. Otherwise references
    /// to documents the user cannot view would fail to convert.
    /// </summary>
    IQueryOptions SilentQueryOptions() => QueryOptions.AsUserWithAllPermissions(
                "For mapping we need access to all the documents in the DB regardless whether the user can view them")
            .ApplyChecksToResultsOnly(null);

    /// <summary>
    /// Loads in memory dictionaries of the documents that will be required to perform the supplied conversion strategy
    /// </summary>
    /// <remarks>This function returns all the lookups required to convert all the tinytypes found in an OCL file</remarks>
    /// <returns>All the documents required to perform any conversions</returns>
    IReadOnlyDictionary<Type, IDictionary<string, string>> LoadLookups(
        TinyType<string> entityId,
        TinyTypeConversionIdentifiers identifiers,
        TinyTypeConversionStrategy conversionStrategy,
        bool hasRunbooksInGit)
    {
        var lookupIndex = new Dictionary<Type, IDictionary<string, string>>();

        // Only types actually referenced in the file are queried, so a file with no convertible
        // references loads nothing.
        var requiredTinyTypes = SupportedTinyTypes.Where(identifiers.TypeIsRequired).ToArray();

        if (requiredTinyTypes.Any())
        {
            using (var operation = logger.BeginTimedOperation("TinyTypeConversionStrategyProvider: Loading lookups for {RequiredTinyTypes} types",
                       requiredTinyTypes.Length))
            {
                foreach (var tinyType in requiredTinyTypes)
                {
                    if (tinyType == typeof(RunbookId))
                    {
                        // This should never happen if programming was followed
                        if (entityId is not ProjectId projectId)
                        {
                            throw new InvalidOperationException($"Runbook references should only exist in the context of a project but found a usage in {entityId}. This should never happen.");
                        }

                        // When runbooks are in Git, no lookup is added for RunbookId.
                        // ResolveUsingLookups relies on that absence or the gitRunbooks flag to
                        // leave runbook values unchanged.
                        if (!hasRunbooksInGit)
                        {
                            var runbookLookupFunc = GetRunbookLookupDictionary(conversionStrategy);
                            var runbooksInProject = GetCollectionResultsForRunbooks(identifiers, projectId);

                            // TryAdd keeps the first lookup if a type were ever listed twice in
                            // SupportedTinyTypes.
                            lookupIndex.TryAdd(tinyType, runbookLookupFunc(runbooksInProject));
                        }
                    }
                    else
                    {
                        // The same strategy function applies to every non-runbook type. The type
                        // is passed on so that space-prefixed environments can build "space/id"
                        // and "space/slug" keys.
                        var lookupFunc = GetLookupDictionary(conversionStrategy);
                        var results = GetCollectionResultsForTinyType(tinyType, identifiers, entityId);

                        lookupIndex.TryAdd(tinyType, lookupFunc(results, tinyType));
                    }
                }

                operation.Complete(null);
            }

            // This counts dictionary entries across all lookups, not distinct documents, so a
            // document used by two types is counted twice.
            var count = lookupIndex.SelectMany(kvp => kvp.Value).Count();
            logger.Debug("TinyTypeConversionStrategyProvider: loaded {Count} documents", count);
        }
        else
        {
            logger.Debug("TinyTypeConversionStrategyProvider: Did not load any documents, there are no types requiring conversion");
        }

        return lookupIndex;
    }

    /// <summary>
    /// Tags are keyed by canonical name, which includes the tag set name. Two tags with the same
    /// name in different tag sets therefore stay distinct.
    /// </summary>
    static string ResolveName(IDocument wp) => wp switch
    {
        Tag tag => tag.CanonicalName.Value,
        _ => wp.Name
    };

    static string ResolveSlug(IDocument wp) =>
        wp switch
        {
            Tag tag => tag.CanonicalName.Value, // tags have a funky format which also contains the tagset name
            Team team => team.OclFriendlySlug, // team slug will by in the format "teams-{teamNameAsSlug}" this strips it
            IHaveSlug haveSlug => haveSlug.Slug,
            _ => throw new DomainException("Cannot resolve slug from " + wp.GetType().Name)
        };

    /// <summary>
    ///     Resolves the slug with space context if applicable
    /// </summary>
    /// <remarks>
    ///     tags have a funky format which also contains the tagset name and should not need the space
    ///     team slug will by in the format "teams-{teamNameAsSlug}" this strips it and should also not need the space context
    /// </remarks>
    static string ResolveSlugWithSpace(IDocument document, Type type) =>
        type == typeof(SpacePrefixedDeploymentEnvironmentIdOrName)
            ? !(document is IHaveSlug haveSlug)
                ? throw new DomainException("Cannot resolve slug from " + document.GetType().Name)
                : !(document is IMayHaveSpace haveSpace)
                    ? throw new DomainException("Cannot resolve space from " + document.GetType().Name)
                    : $"{haveSpace.SpaceId}/{haveSlug.Slug}"
            : document switch
            {
                Tag tag => tag.CanonicalName.Value,
                Team team => team.OclFriendlySlug,
                IHaveSlug slugged => slugged.Slug,
                _ => throw new DomainException("Cannot resolve slug from " + document.GetType().Name)
            };

    /// <summary>
    ///     Resolves the ID with space context if applicable
    /// </summary>
    static string ResolveIdWithSpace(IDocument document, Type type)
    {
        return type == typeof(SpacePrefixedDeploymentEnvironmentIdOrName)
            ? !(document is IMayHaveSpace haveSpace)
                ? throw new DomainException("Cannot resolve space from " + document.GetType().Name)
                : $"{haveSpace.SpaceId}/{document.Id}"
            : document.Id;
    }

    /// <summary>
    /// Determines if the value can be resolved into a known octopus value based on the strategy.
    /// </summary>
    /// <param name="valueToResolve">Value to be resolved, can be anything from an alpha numeric id, a name or a slug.</param>
    /// <param name="typeOfValue">The type of value being resolved so the resolution can be strongly typed</param>
    /// <param name="lookups">The lookups required in order to perform the conversion</param>
    /// <param name="gitRunbooks">Whether runbook references are resolved from Git</param>
    /// <returns>False if the value cannot be resolved, otherwise returns the value resolved using the strategy</returns>
    /// <remarks>
    /// For ease of testing and design the strategy for resolving variables is to ignore values that look like variables in the form #{Variable}
    /// We handle this here due to the fact that the type of the resolved value can be != to the value being resolved (i.e name => id)
    /// </remarks>
    static ITinyTypeConversionResult ResolveUsingLookups(string valueToResolve, Type typeOfValue, IReadOnlyDictionary<Type, IDictionary<string, string>> lookups, bool gitRunbooks)
    {
        // If this is a variable
        if (string.IsNullOrEmpty(valueToResolve) || valueToResolve.Contains("#{") || !lookups.ContainsKey(typeOfValue))
        {
            // Empty values, values containing a variable expression "#{" and types with no loaded
            // lookup all pass through unchanged. This includes runbook ids when the project keeps
            // runbooks in Git, because no runbook lookup is loaded in that case.
            return ITinyTypeConversionResult.Success(valueToResolve);
        }

        // If the value is going to be resolved from Git, just replace it as is
        if (typeOfValue == typeof(RunbookId) && gitRunbooks)
        {
            return ITinyTypeConversionResult.Success(valueToResolve);
        }

        // A value missing from the lookup is not an error yet. It falls through to the built-in
        // feed check and only then fails. Lookup keys use the case rules of the dictionary built
        // by ToDictionary, which is ordinal and case-sensitive.
        if (lookups[typeOfValue].TryGetValue(valueToResolve, out var resolvedValue))
        {
            return ITinyTypeConversionResult.Success(resolvedValue);
        }

        // Handle a special case for builtin feeds, all other functions could not resolve this value so return canonical
        // built-in chart name and slug
        if (valueToResolve == "feeds-builtin-releases" || valueToResolve == "CalvaDor (built-in)" || valueToResolve == "calvador-releases-built-in")
        {
            // The built-in feed is not expected to be among the loaded feed documents, so its
            // known id, name and slug are returned unchanged rather than failing.
            return ITinyTypeConversionResult.Success(valueToResolve);
        }

        return ITinyTypeConversionResult.Failed();
    }
}
