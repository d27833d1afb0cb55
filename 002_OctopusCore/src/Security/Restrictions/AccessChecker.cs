/*
 * Decides, per space partition, whether the current principal may view, create, update or delete
 * documents of one model type, and builds a query predicate that limits reads to what it may view.
 * Each check first resolves the model's partition from the query context's space definition. It
 * then narrows the root principal to that partition, asks the restriction resolver for the type's
 * restriction, and runs that restriction with a query executor scoped to that space plus the
 * system partition. Type-level view results are cached per partition in a dictionary that is never
 * cleared, so one instance keeps its first answer for each partition. A model whose partition
 * cannot be resolved raises a MismatchedSpaceIdException naming the attempted action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// Generic over the model type, so each checker carries restrictions and cache entries for
    /// exactly one document type.
    /// </summary>
    public class AccessChecker<TModel> : IAccessChecker<TModel>
        where TModel : class
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IOctopusQueryContext queryContext;
        readonly IPermissionScopes permissionScopes;
        readonly IRestrictionResolver restrictionResolver;
        readonly IAllSpacePartitions allSpacePartitions;
        readonly ISpaceFilterQueryProvider spaceFilterQueryProvider;

        /// <summary>
        /// Keyed by the partition's string value and holding only type-level view results;
        /// delete-type and per-document checks are not stored here, and a repeated call for the
        /// same partition reuses the first result.
        /// </summary>
        readonly Dictionary<string, RestrictionResult> canViewDocumentTypeLookup = new Dictionary<string, RestrictionResult>();

        public AccessChecker(IOctopusQueryExecutor queryExecutor,
                             IPermissionScopes permissionScopes,
                             IRestrictionResolver restrictionResolver,
                             IAllSpacePartitions allSpacePartitions,
                             ISpaceFilterQueryProvider spaceFilterQueryProvider)
        {
            this.queryExecutor = queryExecutor;
            // Principal and strictness flag are read from this captured context, while
            // GetSpaceForModel reads queryExecutor.QueryContext again at call time.
            queryContext = queryExecutor.QueryContext;
            this.permissionScopes = permissionScopes;
            this.restrictionResolver = restrictionResolver;
            this.allSpacePartitions = allSpacePartitions;
            this.spaceFilterQueryProvider = spaceFilterQueryProvider;
        }

        /// <summary>
        /// Yields one pair per partition that AllFor returns for TModel, e.g. three partitions give
        /// three pairs; Select defers the checks until the sequence is enumerated.
        /// </summary>
        public IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanDeleteDocumentType()
        {
            var spacesOfDocument = allSpacePartitions.AllFor(typeof(TModel));
            return spacesOfDocument.Select(partition => (partition, CanDeleteDocumentTypeInPartition(partition.GetSpaceIdOrSystemId())));
        }

        /// <summary>
        /// Not cached, unlike the view counterpart, so each call rebuilds the principal and
        /// resolves the restriction again.
        /// </summary>
        RestrictionResult CanDeleteDocumentTypeInPartition(SpaceId partition)
        {
            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            return restriction.CanDeleteDocumentType(principalForPartition);
        }

        /// <summary>
        /// Same shape as CanDeleteDocumentType, but each partition goes through the cached view
        /// lookup.
        /// </summary>
        public IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanViewDocumentType()
        {
            var spacesOfDocument = allSpacePartitions.AllFor(typeof(TModel));
            return spacesOfDocument.Select(partition => (partition, CanViewDocumentTypeInPartition(partition.GetSpaceIdOrSystemId())));
        }

        RestrictionResult CanViewDocumentTypeInPartition(SpaceId partition)
        {
            // Apply some super duper caching when looking up if we can view the document type in a partition since this will be 
            // used inside large lists to filter out documents that the user doesn't have access too.
            var lookupKey = partition.Value;
            // A hit returns without building a principal or resolving a restriction; vetoed
            // results are stored just like allowed ones.
            if (canViewDocumentTypeLookup.TryGetValue(lookupKey, out var restrictionResult))
                return restrictionResult;

            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            var result = restriction.CanViewDocumentType(principalForPartition);
            canViewDocumentTypeLookup[lookupKey] = result;
            return result;
        }

        /// <summary>
        /// With a type-wide filter the result is (that filter AND in-visible-spaces); otherwise it
        /// is an OR of (spaces AND permission filter) over groups of partitions sharing an
        /// identical filter; with no partition granting any view access it matches nothing.
        /// </summary>
        public Expression<Func<TModel, bool>> GetQueryFilterExpression()
        {
            // The strict-assertions flag from the query context is passed through to the extension
            // that picks partitions with some view access.
            var spacesContainingSomeViewPermissions = this.GetPartitionsWithViewAccess(queryContext.StrictAssertionsForQueries);
            if (spacesContainingSomeViewPermissions.None())
                return RestrictionExpressions.MatchNone<TModel>();

            var allPartitionsFilter = GetExpressionFilterConditionForViewingInAllPartitions();
            if (allPartitionsFilter != null)
            {
                // The space clause uses every partition with view access, so the type-wide filter
                // never widens reads beyond those spaces.
                var spaceFilter = spaceFilterQueryProvider.GetExpression<TModel>(spacesContainingSomeViewPermissions); // Limits to the relevant spaces first
                return allPartitionsFilter.CombineWithAnd(spaceFilter); // And then applies the filter to all partitions
            }

            // Partitions whose filters are structurally equal under ExpressionEqualityComparer
            // share a group, e.g. spaces A and B both producing MatchAll yield one (A or B) space
            // clause rather than two clauses; vetoed partitions group under MatchNone and so
            // contribute nothing.
            var perSpaceFilters = spacesContainingSomeViewPermissions
                .Select(partition => (partition, expression: GetExpressionFilterConditionForViewingInPartition(partition.GetSpaceIdOrSystemId())))
                .GroupBy(p => p.expression,
                    (expression, g) => new { expression, partitions = g.Select(e => e.partition).ToList() },
                    ExpressionEqualityComparer.Instance);

            // Null until the first group is combined; if no group is produced the fallback below
            // applies.
            Expression<Func<TModel, bool>>? result = null;
            foreach (var group in perSpaceFilters)
            {
                var spaceFilter = spaceFilterQueryProvider.GetExpression<TModel>(group.partitions);
                // The group key is typed as the comparer's Expression, so it is cast back to the
                // typed predicate.
                var permissionsFilter = (Expression<Func<TModel, bool>>)group.expression;
                result = result.CombineWithOr(spaceFilter.CombineWithAnd(permissionsFilter));
            }

            return result ?? RestrictionExpressions.MatchAll<TModel>();
        }

        /// <summary>
        /// Null tells GetQueryFilterExpression to fall back to per-partition filters.
        /// </summary>
        Expression<Func<TModel, bool>>? GetExpressionFilterConditionForViewingInAllPartitions()
        {
            var filter = restrictionResolver.GetAllPartitionsFilter<TModel>();
            if (filter == null)
                return null;

            // The filter is built for the root principal and with an executor without scoping, so
            // queries made while building it are not themselves permission-filtered.
            var nonScopedPrincipal = new RootPrincipal(queryContext.Principal);
            var unscopedQueryExecutor = queryExecutor.WithoutScoping("Building permission filters shouldn't be restricted.");
            return filter.GetFilter(nonScopedPrincipal, unscopedQueryExecutor);
        }

        /// <summary>
        /// A vetoed type-level view short-circuits to MatchNone; a restriction without
        /// CanViewFilters lets every document of the type in that partition through.
        /// </summary>
        Expression<Func<TModel, bool>> GetExpressionFilterConditionForViewingInPartition(SpaceId partition)
        {
            var loadSpaceScopedDocumentTypeResult = CanViewDocumentTypeInPartition(partition);
            if (loadSpaceScopedDocumentTypeResult.IsVetoed)
                return RestrictionExpressions.MatchNone<TModel>();

            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            var unscopedQueryExecutor = queryExecutor.WithoutScoping("Building permission filters shouldn't be restricted.");

            if (restriction.CanViewFilters == null)
                return RestrictionExpressions.MatchAll<TModel>();

            return restriction.CanViewFilters.CreateExpressionFilterConditionFor(principalForPartition, unscopedQueryExecutor);
        }

        /// <summary>
        /// Throws MismatchedSpaceIdException before any permission work when the model's partition
        /// cannot be resolved; the type-level and filter check is handed to And as a delegate.
        /// </summary>
        public RestrictionResult CanView(TModel model)
        {
            var partition = GetSpaceForModel(model, MismatchedSpaceIdException.CreateExceptionForViewAction);
            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            var scopedQueryExecutor = GetScopedQueryExecutor(partition, principalForPartition);

            // Check the restriction first as it's cheaper than loading all the Document Type documents
            return restriction.CanView(model, principalForPartition, scopedQueryExecutor)
                .And(() => CanViewInternal(model, partition));
        }

        /// <summary>
        /// Order is the type-level delete permission, then the restriction's per-document delete
        /// rule, then the same view checks as CanView, so deletion also requires view access.
        /// </summary>
        public RestrictionResult CanDelete(TModel model)
        {
            var partition = GetSpaceForModel(model, MismatchedSpaceIdException.CreateExceptionForDeleteAction);
            var principalForPartition = GetPrincipalForPartition(partition);
            var executor = GetScopedQueryExecutor(partition, principalForPartition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            return CanDeleteDocumentTypeInPartition(partition)
                .And(() => restriction.CanDelete(model, principalForPartition, executor))
                .And(() => CanViewInternal(model, partition));
        }

        /// <summary>
        /// Like view, an update also needs CanViewInternal to pass after the restriction's own
        /// update rule.
        /// </summary>
        public RestrictionResult CanUpdate(TModel model)
        {
            var partition = GetSpaceForModel(model, MismatchedSpaceIdException.CreateExceptionForUpdateAction);
            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            var scopedQueryExecutor = GetScopedQueryExecutor(partition, principalForPartition);

            // Check the restriction first as it's cheaper than loading all the Document Type documents
            return restriction.CanUpdate(model, principalForPartition, scopedQueryExecutor)
                .And(() => CanViewInternal(model, partition));
        }

        /// <summary>
        /// Create consults only the restriction, skipping the type-level and view-filter checks
        /// that the other actions add.
        /// </summary>
        public RestrictionResult CanCreate(TModel model)
        {
            // For create, we get the current partition since model might not be saved yet
            var partition = GetSpaceForModel(model, MismatchedSpaceIdException.CreateExceptionForCreateAction);
            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);

            var scopedQueryExecutor = GetScopedQueryExecutor(partition, principalForPartition);
            return restriction.CanCreate(model, principalForPartition, scopedQueryExecutor);
        }

        ISinglePartitionPrincipal GetPrincipalForPartition(SpaceId spaceId)
        {
            return CreateSpacePartitionPrincipal(queryContext.Principal, spaceId);
        }

        /// <summary>
        /// A system principal gets an executor over the system partition only; a space principal
        /// gets its space plus system, e.g. space S yields S and System.
        /// </summary>
        IOctopusQueryExecutor GetScopedQueryExecutor(SpaceId spaceId, ISinglePartitionPrincipal principal)
        {
            if (principal is ISystemPartitionPrincipal)
                return queryExecutor.WithQueryContext(queryContext).ForSpaceContext(SpacePartitionsDefinition.SystemOnly(), null);

            return queryExecutor.WithQueryContext(queryContext).ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem(), null);
        }

        /// <summary>
        /// The type-level result comes from the cache; the per-document ShouldInclude check applies
        /// only when the restriction defines view filters, otherwise it allows.
        /// </summary>
        RestrictionResult CanViewInternal(TModel model, SpaceId partition)
        {
            var principalForPartition = GetPrincipalForPartition(partition);
            var restriction = restrictionResolver.GetRestriction<TModel>(principalForPartition);
            var scopedQueryExecutor = GetScopedQueryExecutor(partition, principalForPartition);
            return CanViewDocumentTypeInPartition(partition)
                .And(() => restriction.CanViewFilters == null
                    ? RestrictionResult.Allow()
                    : restriction.CanViewFilters.ShouldInclude(model, principalForPartition, scopedQueryExecutor));
        }

        /// <summary>
        /// Converts a null partition into the action-specific exception supplied by the caller, so
        /// every public check fails the same way on a space mismatch.
        /// </summary>
        SpaceId GetSpaceForModel(TModel model, Func<TModel, MismatchedSpaceIdException> createExceptionWhenPartitionMissing)
        {
            var partition = GetSpaceForModel(model);
            if (partition == null)
                throw createExceptionWhenPartitionMissing(model);

            return partition;
        }

        /// <summary>
        /// Non-space types map to the system partition, and mixed-scope models without a space map
        /// to system only when the context includes it; otherwise the context's space selection
        /// decides, and null means the model's space lies outside the selection.
        /// </summary>
        SpaceId GetSpaceForModel(TModel model)
        {
            var modelType = model.GetType();
            var spacePartitionsDefinition = queryExecutor.QueryContext.SpacePartitionsDefinition;

            if (modelType.IsSpaceModel() == false)
            {
                // Models that don't support spaces use the system partition
                return SystemPartition.Key;
            }

            // The cast relies on IsSpaceModel having returned true for this type.
            var modelSpaceId = ((IMayHaveSpace)model).SpaceId;
            var hasSpace = modelSpaceId != null;

            // The model is a mixed scope entity, so it may not have a space assigned.
            // If we're reading a document without a space id (and not materialising it), then only include it if we are in the system space
            if (modelType.IsMixedScopeModel() && !hasSpace)
            {
                if (spacePartitionsDefinition.IncludeSystemPartition)
                    return SystemPartition.Key;
                return null;
            }

            // Example: with spaces A and B selected, a model in A yields A, while a model in C
            // makes SingleOrDefault return null and the caller throws.
            return spacePartitionsDefinition.SpaceSelection switch
            {
                // If we've declared all spaces, the model actually represents a document in a specific space
                SpaceSelection.AllSpaces => modelSpaceId,
                // If we've declared a specific set of spaces, the model must persisted in one of those spaces.
                // If we get multiple matches, we've got an invalid data set / configuraiton ü§¶‚Äç‚ôÇÔ∏è
                SpaceSelection.SpecificSpaces => spacePartitionsDefinition.SpecificSpaceIds.SingleOrDefault(p => p == modelSpaceId),
                // If only 1 space was declared, then the model must be persisted in that space. If anything else happens, we've got an invalid data set / configuraiton ü§¶‚Äç‚ôÇÔ∏è
                SpaceSelection.DefaultSpace => GetSpaceIdFromDefinition(),
                _ => throw new ArgumentOutOfRangeException()
            };

            // DefaultSpace needs exactly one configured space; any other count throws
            // DomainException, and a model from a different space yields null.
            SpaceId GetSpaceIdFromDefinition()
            {
                if (spacePartitionsDefinition.SpecificSpaceIds.Count != 1)
                    throw new DomainException("Could not determine default space.");
                return spacePartitionsDefinition.SpecificSpaceIds.SingleOrDefault(p => p == modelSpaceId);
            }
        }

        ISinglePartitionPrincipal CreateSpacePartitionPrincipal(IOctopusPrincipalInternal rootPrincipal, SpaceId spaceId)
        {
            //using the single space id the user has access to, determine if limit it to specific space or let them use it for system space
            if (spaceId != SystemPartition.Key)
                return new SpacePartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSpace(spaceId), permissionScopes);

            // Only the system key reaches here, giving a principal whose permissions are limited
            // to system scope.
            return new SystemPartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSystem(), permissionScopes);
        }
    }

    /// <summary>
    /// Carries the model's space id and document id when the model exposes them, alongside the verb
    /// used in the message.
    /// </summary>
    public class MismatchedSpaceIdException : DomainException
    {
        MismatchedSpaceIdException(SpaceId? spaceId, string? documentId, string actionDescription) : base(CreateMessage(documentId, actionDescription))
        {
            SpaceId = spaceId;
            DocumentId = documentId;
            ActionDescription = actionDescription;
        }

        /// <summary>
        /// Empty when DocumentId is null, otherwise "with Id " followed by the id.
        /// </summary>
        public string? DocumentIdDescription => DocumentDescriptionFor(DocumentId);

        public SpaceId? SpaceId { get; }
        public string? DocumentId { get; }
        public string ActionDescription { get; }

        public static MismatchedSpaceIdException CreateExceptionForCreateAction(object document)
        {
            return BuildMismatchedSpaceIdException(document, "create");
        }

        public static MismatchedSpaceIdException CreateExceptionForViewAction(object document)
        {
            return BuildMismatchedSpaceIdException(document, "access");
        }

        public static MismatchedSpaceIdException CreateExceptionForDeleteAction(object document)
        {
            return BuildMismatchedSpaceIdException(document, "delete");
        }

        public static MismatchedSpaceIdException CreateExceptionForUpdateAction(object document)
        {
            return BuildMismatchedSpaceIdException(document, "update");
        }

        /// <summary>
        /// Type tests accept any object: a model without IMayHaveSpace or IId leaves the matching
        /// property null.
        /// </summary>
        public static MismatchedSpaceIdException BuildMismatchedSpaceIdException(object document, string actionDescription)
        {
            var spaceId = document is IMayHaveSpace withSpace ? withSpace.SpaceId : null;
            var documentId = document is Octopus.Data.Model.IId iId ? iId.Id : null;
            return new MismatchedSpaceIdException(spaceId, documentId, actionDescription);
        }

        static string CreateMessage(string? documentId, string actionDescription)
        {
            // Example: action "delete" and id X give "Attempted to delete a document with Id X
            // that doesn't match the current space context".
            return $"Attempted to {actionDescription} a document {DocumentDescriptionFor(documentId)} that doesn't match the current space context";
        }

        static string DocumentDescriptionFor(string? documentId)
        {
            if (documentId == null)
                return "";
            return "with Id " + documentId;
        }
    }
}
