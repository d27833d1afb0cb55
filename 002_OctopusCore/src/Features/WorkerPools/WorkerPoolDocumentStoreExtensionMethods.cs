using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools
{
    public static partial class WorkerPoolDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Gets a WorkerPool by the specified Id or name.
        /// </summary>
        /// <exception cref="EntityNotFoundException"></exception>
        public static WorkerPool Get(this IDocumentStore<WorkerPool, string> documentStore, WorkerPoolIdOrName idOrName)
        {
            if (idOrName == null!)
                throw new ArgumentNullException(nameof(idOrName));

            // Get throws EntityNotFoundException when Find returns null.
            var result = documentStore.Find(idOrName);
            if (result == null)
                throw new EntityNotFoundException()
                    .WithEntityType<WorkerPool>()
                    .WithEntityIdOrName(idOrName);

            return result;
        }

        /// <summary>
        /// Find a WorkerPool with the specified Id or name.
        /// </summary>
        public static WorkerPool? Find(this IDocumentStore<WorkerPool, string> documentStore, WorkerPoolIdOrName idOrName)
        {
            if (idOrName == null!)
                throw new ArgumentNullException(nameof(idOrName));

            // Returns null when nothing matches.
            return documentStore.Find(new[] { idOrName }.ToReferenceCollection()).FirstOrDefault();
        }

        /// <summary>
        /// Find a WorkerPool asynchronously with the specified Id or name.
        /// </summary>
        public static async Task<WorkerPool?> FindAsync(
            this IDocumentStore<WorkerPool, string> documentStore,
            WorkerPoolIdOrName idOrName,
            CancellationToken cancellationToken)
        {
            // Goes through the collection overload, so the duplicate-name check applies here too.
            var results = await FindAsync(documentStore, [idOrName], cancellationToken);
            return results.FirstOrDefault();
        }

        /// <summary>
        /// Find WorkerPools with the specified Ids or names.
        /// </summary>
        public static async Task<IReadOnlyCollection<WorkerPool>> FindAsync(
            this IDocumentStore<WorkerPool, string> documentStore,
            IReadOnlyCollection<WorkerPoolIdOrName> idsOrNames,
            CancellationToken cancellationToken)
        {
            // tokenize the input params
            var ids = idsOrNames
                .Where(idOrName => idOrName.TryGetId(out _))
                .Select(idOrName => idOrName.Value)
                .ToArray();
            // Each input goes into ids or names according to how it parses. One query then matches
            // ids against Id and names against Name.
            var names = idsOrNames
                .Where(idOrName => idOrName.TryGetName(out _))
                .Select(idOrName => idOrName.Value)
                .ToArray();

            // collect the results from the query
            var results = await documentStore.Query()
                .Where(wp =>
                    ids.Contains(wp.Id) ||
                    names.Contains(wp.Name))
                .ToArrayAsync(cancellationToken);

            // Hash sets keep the unmatched-input check to one lookup per input.
            var resultsIds = results.Select(x => x.Id).ToHashSet();
            var resultsNames = results.Select(x => x.Name).ToHashSet();

            // ensure we haven't left any of the input params unmatched
            var missingIdsOrNames = idsOrNames
                .Where(idOrName => !resultsIds.Contains(idOrName.Value) && !resultsNames.Contains(idOrName.Value))
                .ToArray();

            // Duplicate names are only looked up when at least one input is unmatched.
            if (missingIdsOrNames.Any())
            {
                // Check for duplicate names even if we can't find the worker pool. Choosing one of the duplicates
                // at random is not an option.
                var duplicateNames = documentStore.GetDuplicateNames(missingIdsOrNames, cancellationToken);

                // A null result means no duplicates. Unmatched inputs are then simply left out of
                // the result, not reported as an error.
                if (duplicateNames != null)
                {
                    throw new DomainException($"There are multiple worker pools with the name: {duplicateNames}. Rather than using the name, use the ID instead.");
                }
            }

            // Only pools that IsMatch some input are returned, so the result can be shorter than
            // the input. An empty input gives an empty result.
            return results.Where(result => idsOrNames.Any(idOrName => result.IsMatch(idOrName))).ToArray();
        }
    }
}
