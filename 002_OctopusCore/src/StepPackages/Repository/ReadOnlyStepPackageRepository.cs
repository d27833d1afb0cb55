/*
 * Reads step package documents from the relational store and returns one package's zip bytes, the
 * metadata of a set of packages, or the identifiers of every stored package. Each query runs in
 * its own read-committed transaction named after the runtime type. Metadata comes first from the
 * JSON stored on each document. The zip archive is loaded and parsed by the metadata reader only
 * for documents with no stored metadata. Both batch lookups compare rows found against identifiers
 * requested and raise an entity-not-found error naming the absent ones, and any metadata that
 * fails to deserialize aborts the whole call.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.StepPackages;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;

namespace Octopus.Core.StepPackages.Repository
{
    public class ReadOnlyStepPackageRepository : IIndexableReadOnlyStepPackageRepository
    {
        /// <summary>
        /// Parses metadata either from a JSON object or from a zip stream; GetStepPackageMetadata
        /// uses both forms.
        /// </summary>
        private readonly StepPackageMetadataReader metadataReader;

        public ReadOnlyStepPackageRepository(IRawRelationalStore rawRelationalStore, StepPackageMetadataReader metadataReader)
        {
            this.metadataReader = metadataReader;
            RawRelationalStore = rawRelationalStore;
        }

        /// <summary>
        /// Exposed to derived classes as well as used by every query here.
        /// </summary>
        protected IRawRelationalStore RawRelationalStore { get; }

        public async Task<byte[]> GetStepPackageContents(StepPackageIdentifier identifier, CancellationToken cancellationToken)
        {
            // Reuses the batch lookup with one identifier; a missing package raises the not-found
            // error inside that call before Single runs.
            return (await GetStepPackageContents(new[] { identifier }, cancellationToken)).Single().Contents;

        }

        private async Task<IReadOnlyList<GetStepPackageContentsResult>> GetStepPackageContents(IReadOnlyCollection<StepPackageIdentifier> identifiers, CancellationToken cancellationToken)
        {
            using(var transaction = await RawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, IsolationLevel.ReadCommitted))
            {
                // Identifiers are mapped to document ids so the filter becomes an id membership
                // test run by the store.
                var documentIds = identifiers.Select(StepPackageDocumentId.FromStepPackageIdentifier).ToArray();
                // Only the step id, version and zip are projected; the metadata column is not read
                // on this path.
                var rows = await transaction.Query<StepPackageDocument>()
                    .Where(s => documentIds.Contains(s.Id))
                    .Select(x => new {x.StepId, x.Version, x.ZipArchive})
                    .ToListAsync(cancellationToken);

                // A shortfall means at least one package is absent. Identifiers are expected to be
                // distinct, since a duplicate matches one row but counts twice. Example: asking
                // for A and B with only A stored returns one row, so the exception lists B.
                if (rows.Count != identifiers.Count)
                {
                    ThrowMissingPackagesException(identifiers, rows.Select(r => StepPackageIdentifier.Create(r.StepId, r.Version)).ToHashSet());
                }

                // Rows come back in query order, which need not match the order of the requested
                // identifiers.
                return rows.Select(r => new GetStepPackageContentsResult(StepPackageIdentifier.Create(r.StepId,r.Version),r.ZipArchive)).ToList();
            }
        }

        /// <summary>
        /// Marks the method so nullable flow analysis treats code after each call as unreachable.
        /// </summary>
        [DoesNotReturn]
        private static void ThrowMissingPackagesException(
            IReadOnlyCollection<StepPackageIdentifier> expectedIdentifiers,
            HashSet<StepPackageIdentifier> foundIdentifiers)
        {
            // Each expected identifier with no matching row is reported; the message gives the
            // count and their string forms joined by commas.
            var missing = expectedIdentifiers.Where(identifier => !foundIdentifiers.Contains(identifier)).ToArray();
            var missingEncoded = string.Join(", ", missing.Select(p => p.ToString()));
            throw new EntityNotFoundException($"{missing.Length} requested step package(s) not found: ({missingEncoded})");
        }

        /// <summary>
        /// Mirrors GetStepPackageContents but reads the metadata column instead of the zip.
        /// </summary>
        private async Task<IReadOnlyList<StepPackageDocumentWithoutZipArchive>> GetStepPackageDocumentsWithoutZipArchive(IReadOnlyCollection<StepPackageIdentifier> identifiers, CancellationToken cancellationToken)
        {
            using(var transaction = await RawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, IsolationLevel.ReadCommitted))
            {
                var documentIds = identifiers.Select(StepPackageDocumentId.FromStepPackageIdentifier).ToArray();
                var documents = await transaction.Query<StepPackageDocument>()
                    .Where(s => documentIds.Contains(s.Id))
                    .Select(x => new StepPackageDocumentWithoutZipArchive(x.StepId, x.Version, x.Metadata))
                    .ToListAsync(cancellationToken);

                if (documents.Count != identifiers.Count)
                {
                    ThrowMissingPackagesException(identifiers, documents.Select(r => StepPackageIdentifier.Create(r.StepId, r.Version)).ToHashSet());
                }

                return documents;
            }
        }

        public async Task<IReadOnlyList<IStepPackageMetadata>> GetStepPackageMetadata(IReadOnlyCollection<StepPackageIdentifier> identifiers,
            CancellationToken cancellationToken)
        {
            // Empty input returns at once without opening a transaction.
            if(identifiers.Count == 0)
            {
                return Array.Empty<IStepPackageMetadata>();
            }

            // try to use the stored metadata first
            var valuesWithMetadata = await GetStepPackageDocumentsWithoutZipArchive(identifiers, cancellationToken);
            // Collects packages with no stored metadata so their zips can be read together in one
            // later query.
            var retryFromZips = new List<StepPackageIdentifier>();
            var results = new List<IStepPackageMetadata>(valuesWithMetadata.Count);

            foreach (var valueWithMetadata in valuesWithMetadata)
            {
                var identifier = valueWithMetadata.GetStepPackageIdentifier();
                if(valueWithMetadata.Metadata.IsNullOrEmpty())
                {
                    retryFromZips.Add(identifier);
                    continue;
                }

                // JObject.Parse throws on malformed JSON, and nothing here catches it.
                var deserializeResult = metadataReader.DeserializeMetadata(JObject.Parse(valueWithMetadata.Metadata));
                AddStepPackageMetadataResult(identifier, deserializeResult, results);
            }

            // then fall back to reading zips
            if(retryFromZips.Count > 0)
            {
                // These identifiers were all found in the first query, so the not-found check
                // fires only if a row is gone by the time this separate transaction runs.
                var valuesWithZip = await GetStepPackageContents(retryFromZips, cancellationToken);
                foreach (var (identifier, zipBytes) in valuesWithZip)
                {
                    // Each package's stream is disposed once its metadata has been read.
                    await using var stream = new MemoryStream(zipBytes);
                    var result = await metadataReader.ReadPackageMetadata(stream, cancellationToken);
                    AddStepPackageMetadataResult(identifier, result, results);
                }
            }

            // Metadata read from stored JSON precedes metadata read from zips. Example: A needing
            // its zip and B with stored metadata yield [B, A].
            return results;
        }

        public async Task<IReadOnlyList<StepPackageIdentifier>> GetIdentifiersOfAllAcquiredStepPackages(CancellationToken cancellationToken)
        {
            using(var transaction = await RawRelationalStore.BeginTransactionAsync(GetType().Name, cancellationToken, IsolationLevel.ReadCommitted))
            {
                // No filter, so every stored document contributes its id and version.
                var rows = await transaction.Query<StepPackageDocument>()
                    .Select(s => new {s.StepId, s.Version})
                    .ToListAsync(cancellationToken);

                return rows.Select(s => StepPackageIdentifier.Create(s.StepId, s.Version)).ToList();
            }
        }

        /// <summary>
        /// Appends the value of a success result; a failure, or any other result type, throws and
        /// names the package id and version.
        /// </summary>
        internal static void AddStepPackageMetadataResult(StepPackageIdentifier identifier, IResult result,
            List<IStepPackageMetadata> addResultTo)
        {
            switch(result)
            {
                case ISuccessResult<IStepPackageMetadata> success:
                    addResultTo.Add(success.Value);
                    break;
                case IFailureResult<IStepPackageMetadata> failure:
                    throw new InvalidOperationException($"Failed to deserialize metadata for step package {identifier.Id} {identifier.Version}: " +
                                                        $"{failure.ErrorString}");
                default:
                    throw new InvalidOperationException($"Step package {identifier.Id} {identifier.Version} metadata is invalid");
            }
        }

        /// <summary>
        /// Positional records, so the foreach over zip results can deconstruct into identifier and
        /// bytes.
        /// </summary>
        private record GetStepPackageContentsResult(StepPackageIdentifier Identifier, byte[] Contents);
        private record StepPackageDocumentWithoutZipArchive(string StepId, string Version, string Metadata)
        {
            public StepPackageIdentifier GetStepPackageIdentifier()
            {
                return StepPackageIdentifier.Create(StepId, Version);
            }
        }
    }
}
