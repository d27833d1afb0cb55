/*
 * Collects the stored documents that a file's identifier texts point at, so those texts can be
 * mapped to tiny-type values. For runbooks the store query filters by project, and id, name and
 * slug are then compared in memory. Every other tiny type is routed by DocumentsFor to one store
 * read in full. A document is kept there when any text from Keys is among the wanted identifiers.
 * All matching goes through an OrdinalIgnoreCase hash set, so case never matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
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
using RunbookId = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookId;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

/// <summary>
/// The documents the lookups are built from: those of the tiny type's kind that one of the file's
/// identifiers names (by id, name or slug), read without the caller's permission scoping.
/// </summary>
public partial class TinyTypeConversionStrategyProvider
{
    /// <summary>
    /// This is the reason handed to WithoutScoping on every store read in this part of the class.
    /// </summary>
    const string LookupExplanation = "For mapping we need access to all the documents in the DB regardless whether the user can view them";

    IEnumerable<Runbook> GetCollectionResultsForRunbooks(TinyTypeConversionIdentifiers identifiers, ProjectId projectId)
    {
        // Case-insensitive, so "Deploy" in a file matches a runbook named "deploy". The id is
        // compared through ToLegacyStringId, while name and slug are compared as stored.
        var wanted = identifiers.IdentifiersForType(typeof(RunbookId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the project filter runs in the store query. AsEnumerable moves the id, name and
        // slug test into memory, where the hash set does the comparing.
        return runbookDocumentStore.WithoutScoping(LookupExplanation)
            .Query()
            .Where(r => r.ProjectId == projectId)
            .AsEnumerable()
            .Where(r => wanted.Contains(r.Id.ToLegacyStringId()) || wanted.Contains(r.Name) || wanted.Contains(r.Slug))
            .ToList();
    }

    /// <summary>
    /// entityId narrows only channels (see DocumentsFor); for every other tiny type it has no
    /// effect.
    /// </summary>
    IEnumerable<IDocument> GetCollectionResultsForTinyType(Type tinyType, TinyTypeConversionIdentifiers identifiers, TinyType<string> entityId)
    {
        var wanted = identifiers.IdentifiersForType(tinyType).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys yields lazily, so Any stops producing texts at the first one that matches.
        return DocumentsFor(tinyType, entityId)
            .Where(d => Keys(d, tinyType).Any(wanted.Contains))
            .ToList();
    }

    /// <summary>
    /// Each supported tiny type maps to exactly one store, and the three environment types share
    /// one store. A tiny type with no branch here reaches the throw at the end.
    /// </summary>
    IEnumerable<IDocument> DocumentsFor(Type tinyType, TinyType<string> entityId)
    {
        if (tinyType == typeof(AccountIdOrName))
            return All(accountDocumentStore);
        if (tinyType == typeof(PlatformHubAccountIdOrName))
            return All(platformHubAccountDocumentStore);
        // When entityId is not a ProjectId, e.g. null or another id type, every channel in the
        // store is returned.
        if (tinyType == typeof(ChannelIdOrName))
            // Channel names are unique only within their project.
            return All(channelDocumentStore).Where(c => entityId is not ProjectId projectId || c.ProjectId == projectId);
        if (tinyType == typeof(DeploymentEnvironmentIdOrName) || tinyType == typeof(SpacePrefixedDeploymentEnvironmentIdOrName) || tinyType == typeof(DeploymentEnvironmentId))
            return All(deploymentEnvironmentDocumentStore);
        if (tinyType == typeof(FeedIdOrName))
            return All(feedDocumentStore);
        if (tinyType == typeof(ProjectIdOrName))
            return All(projectDocumentStore);
        // Tags live inside their tag sets, so the sets are flattened into their tags and each tag
        // goes through Keys as an IDocument.
        if (tinyType == typeof(TagCanonicalIdOrName))
            return All(tagSetDocumentStore).SelectMany(tagSet => tagSet.Tags).Cast<IDocument>();
        if (tinyType == typeof(TeamIdOrName))
            return All(teamDocumentStore);
        if (tinyType == typeof(WorkerPoolIdOrName))
            return All(workerPoolDocumentStore);
        if (tinyType == typeof(LifecycleIdOrName))
            return All(lifecycleDocumentStore);
        if (tinyType == typeof(DeploymentTargetIdOrName))
            return All(deploymentTargetDocumentStore);
        // For example, asking for RunbookId here throws, because runbooks are only looked up
        // through GetCollectionResultsForRunbooks.
        throw new ArgumentOutOfRangeException(nameof(tinyType), tinyType, "No documents are looked up for this tiny type");
    }

    /// <summary>
    /// Reads the whole store without any filter on every call; nothing is cached between calls.
    /// </summary>
    static IEnumerable<TDocument> All<TDocument>(Octopus.Core.Persistence.IReadOnlyDocumentStore<TDocument, string> store) where TDocument : class, IDocument
        => store.WithoutScoping(LookupExplanation).Query().AsEnumerable();

    /// <summary>The texts a file may name the document by, for the given tiny type.</summary>
    static IEnumerable<string> Keys(IDocument document, Type tinyType)
    {
        // Id and name are always offered, so an environment matches either "Environments-1" or its
        // name.
        yield return document.Id;
        yield return ResolveName(document);
        // Only tags, teams and documents with a slug also offer a slug and a slug resolved
        // together with the tiny type.
        if (document is Tag or Team or IHaveSlug)
        {
            yield return ResolveSlug(document);
            yield return ResolveSlugWithSpace(document, tinyType);
        }

        // Only this tiny type also accepts an id resolved together with the space.
        if (tinyType == typeof(SpacePrefixedDeploymentEnvironmentIdOrName))
            yield return ResolveIdWithSpace(document, tinyType);
    }
}
