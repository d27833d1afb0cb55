/*
 * Enforces a principal's view, create, update and delete restrictions on documents across space
 * partitions. For each document type it resolves an IRestriction from the resolver, using the
 * document's runtime type when a document is given. Before every check it narrows the principal to
 * a single partition, and it turns results that are not allowed into OctopusSecurityException.
 * View checks run in two stages: a type-level check cached per partition and type for the life of
 * this instance, then a per-document filter that runs only when the type check is not vetoed.
 * Update and delete assert their own permission first and then also require view access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Permissions
{
    public class PermissionsQueryRestrictor : IQueryRestrictor
    {
        /// <summary>
        /// Keyed by space id, or SystemPartition.Key for the system partition, together with the
        /// generic document type. Entries are never removed, so a later permission change is not
        /// seen by this instance.
        /// </summary>
        readonly Dictionary<(string partitionId, Type documentType), RestrictionResult> canViewDocumentTypeLookup = new Dictionary<(string partitionId, Type documentType), RestrictionResult>();
        readonly ITypeRestrictionResolver typeRestrictionResolver;
        readonly IOctopusPrincipalInternal principal;

        public PermissionsQueryRestrictor(ITypeRestrictionResolver typeRestrictionResolver, IOctopusPrincipalInternal principal)
        {
            this.typeRestrictionResolver = typeRestrictionResolver;
            this.principal = principal;
        }

        public string GetSqlRestrictionForDeletingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId
        {
            // Deleting reuses the viewing SQL filter, so any row the principal cannot see is also
            // excluded from deletes.
            return GetSqlRestrictionForViewingIn<TDocument>(partition);
        }

        public bool CanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            // Only the allowed flag is returned, and the reason and help text are dropped.
            return CanViewInternal(document, documentPartition, queryExecutor).IsAllowed;
        }

        public void CaptureUnmodifiedData<TDocument>(TDocument document) where TDocument : class, IId
        {
            // The restriction is resolved by the document's runtime type, so a subclass gets its
            // own restriction's capture logic.
            RestrictionsFor(document).CaptureUnmodifiedData(document);
        }

        public void AssertCanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            AssertIsAllowed(CanViewInternal(document, documentPartition, queryExecutor));
        }

        private RestrictionResult CanViewInternal<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            var restrictions = RestrictionsFor(document);
            // The factory overload of Combine means the per-document filter, which may query
            // through queryExecutor, runs only if the type check was not vetoed.
            return CanViewDocumentTypeIn(documentPartition, restrictions)
                .Combine(() => CanViewSpecificDocument(document, documentPartition, restrictions, queryExecutor));
        }

        RestrictionResult CanViewDocumentTypeIn<TDocument>(ISpacePartition documentPartition,
                                                                    IRestriction<TDocument> restrictions) where TDocument : class, IId
        {
            // Every system-partition check shares one cache key per type, because
            // SystemPartition.Key stands in for a space id.
            var partitionKey = documentPartition.Visit(p => p.Space.Id,
                s => SystemPartition.Key);

            var documentType = typeof(TDocument);
            // The first check for a key computes the result and stores it, and later checks return
            // the stored result.
            if (!canViewDocumentTypeLookup.TryGetValue((partitionKey, documentType), out var result))
            {
                result = CanViewDocumentType(documentPartition, restrictions);
                canViewDocumentTypeLookup[(partitionKey, documentType)] = result;
            }

            return result;
        }

        public void AssertSomePartitionsCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions) where TDocument : class, IId
        {
            var results = CanViewDocumentTypeInMany<TDocument>(partitions);
            // If the partition list is empty, All is true and First then throws
            // InvalidOperationException, because there is no result to report.
            if (results.All(r => r.restrictionResult.IsVetoed))
            {
                // The reason and help text come from the first partition's result.
                throw CreateSecurityException(results.Select(r => r.restrictionResult).First()); 
            }
        }

        public IEnumerable<ISpacePartition> FilterToPartitionsThatCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries) where TDocument : class, IId
        {
            var results = CanViewDocumentTypeInMany<TDocument>(partitions);

            // Only strict mode throws, and only when every partition is vetoed; empty input skips
            // this and yields nothing. Example: three partitions with one allowed returns that
            // one, while all three vetoed in strict mode throws.
            if (strictAssertionsForQueries && !results.IsNullOrEmpty())
            {
                if (results.All(r => r.restrictionResult.IsVetoed))
                    throw CreateSecurityException(results.Select(r => r.restrictionResult).First());
            }

            return results.Where(r => r.restrictionResult.IsAllowed).Select(r => r.partition);
        }

        (RestrictionResult restrictionResult, ISpacePartition partition)[] CanViewDocumentTypeInMany<TDocument>(IEnumerable<ISpacePartition> partitions)
            where TDocument : class, IId
        {
            // Resolved by the generic type, since no document instance exists here.
            var restriction = RestrictionsFor<TDocument>();
            // ToArray evaluates each partition once, so the veto check and the later filter share
            // the same results.
            return partitions
                .Select(p => (CanViewDocumentTypeIn(p, restriction), p))
                .ToArray();
        }

        public IEnumerable<ISpacePartition> FilterToPartitionsThatCanDeleteDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries)
            where TDocument : class,
                IId
        {
            var restriction = RestrictionsFor<TDocument>();
            var results = partitions
                .Select(p =>
                {
                    // Each partition is checked with its own narrowed principal, and unlike the
                    // view path these results are not cached.
                    var singlePartitionPrincipal = principal.LimitToSinglePartition(p);
                    // Deleting needs both view-type and delete-type permission. The value overload
                    // evaluates the delete check even when viewing is vetoed, but the view veto is
                    // the result kept.
                    var restrictionResult = restriction.CanViewDocumentType(singlePartitionPrincipal)
                        .Combine(restriction.CanDeleteDocumentType(singlePartitionPrincipal));
                    return (restrictionResult, p);
                }).ToArray();

            if (strictAssertionsForQueries && !results.IsNullOrEmpty())
            {
                if (results.All(r => r.restrictionResult.IsVetoed))
                    throw CreateSecurityException(results.Select(r => r.restrictionResult).First());
            }
            
            // Yields only the partitions whose combined view and delete result is allowed.
            return results.Where(r => r.restrictionResult.IsAllowed).Select(r => r.p);
        }

        public string GetSqlRestrictionForViewingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId
        {
            // With no view filters, SelectValueOr yields string.Empty in place of a filter
            // condition.
            return RestrictionsFor<TDocument>()!
                .CanViewFilters!
                .SelectValueOr(f => f!.CreateSqlFilterConditionFor(principal.LimitToSinglePartition(partition)), string.Empty);
        }

        public void AssertCanCreate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            // Create checks only CanCreate, with no view check afterwards.
            AssertIsAllowed(RestrictionsFor(document).CanCreate(document, principal.LimitToSinglePartition(documentPartition), queryExecutor));
        }

        public void AssertCanUpdate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            AssertIsAllowed(RestrictionsFor(document).CanUpdate(document, principal.LimitToSinglePartition(documentPartition), queryExecutor));
            // The update check runs first, so its reason is the one reported when both checks
            // would fail.
            AssertCanView(document, documentPartition, queryExecutor);
        }

        public void AssertCanDelete<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            var restrictions = RestrictionsFor(document);
            var singlePartitionPrincipal = principal.LimitToSinglePartition(documentPartition);
            // The per-document delete check runs only when the type-level delete check is not
            // vetoed.
            var restrictionResult = restrictions
                .CanDeleteDocumentType(singlePartitionPrincipal)
                .Combine(() => restrictions.CanDelete(document, singlePartitionPrincipal, queryExecutor));
            AssertIsAllowed(restrictionResult);

            // Deleting also requires that the principal can view the document.
            AssertCanView(document, documentPartition, queryExecutor);
        }

        IRestriction<TDocument> RestrictionsFor<TDocument>() where TDocument : class, IId
        {
            return typeRestrictionResolver.Resolve<TDocument>();
        }

        IRestriction<TDocument> RestrictionsFor<TDocument>(TDocument document) where TDocument : class, IId
        {
            // The document's runtime type is used, so a subclass of TDocument gets the restriction
            // registered for its own type.
            return typeRestrictionResolver.Resolve<TDocument>(document.GetType());
        }

        void AssertIsAllowed(RestrictionResult result)
        {
            // Any result that is not allowed throws, not just a vetoed one.
            if (!result.IsAllowed) throw CreateSecurityException(result);
        }

        static OctopusSecurityException CreateSecurityException(RestrictionResult result)
        {
            // The fixed message is followed by the result's reason, and the result's help is
            // attached as HelpText.
            return new OctopusSecurityException("You do not have permission to perform this action. Please contact your Octopus administrator. " + result.Reason) { HelpText = result.Help };
        }

        RestrictionResult CanViewSpecificDocument<TDocument>(TDocument document, ISpacePartition documentPartition, IRestriction<TDocument> restrictions, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            // A type with no view filters allows every document.
            return restrictions.CanViewFilters.SelectValueOr(f => f!.ShouldInclude(document, principal.LimitToSinglePartition(documentPartition), queryExecutor), RestrictionResult.Allow());
        }

        RestrictionResult CanViewDocumentType<TDocument>(ISpacePartition partition, IRestriction<TDocument> restrictions) where TDocument : class
        {
            // This check is not cached itself; CanViewDocumentTypeIn caches its result.
            return restrictions.CanViewDocumentType(principal.LimitToSinglePartition(partition));
        }
    }
}
