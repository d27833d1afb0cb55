/*
 * Lists which step packages exist and builds their descriptions, using an in-memory index of
 * identifiers and a caching repository for package metadata and contents. GetStepPackages first
 * checks the requested identifiers against the index. It then fetches metadata for the known ones
 * and turns each into a typed package with calculated properties. A deployment-target package gets
 * its values by reading its own archive. A deployment-step package borrows the account types of
 * the newest indexed target that has its target's id and major version, through a recursive call.
 * The version lookups all filter the index by package id and take the highest version.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.StepPackages.Repository;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Versioning.Semver;

namespace Octopus.Core.StepPackages
{
    public class StepPackageRegistry : IStepPackageRegistry
    {
        /// <summary>
        /// GetStepPackages consults this index before the repository. GetStream and the metadata
        /// helper go straight to the repository without checking it.
        /// </summary>
        readonly StepPackageRegistryIndex index;
        readonly ICachingReadOnlyStepPackageRepository repository;
        readonly IStepPackageContentsReader contentsReader;
        readonly StepPackageSchemaParser stepPackageSchemaParser;

        public StepPackageRegistry(StepPackageRegistryIndex index,
                                   ICachingReadOnlyStepPackageRepository repository,
                                   IStepPackageContentsReader contentsReader,
                                   StepPackageSchemaParser stepPackageSchemaParser)
        {
            this.index = index;
            this.repository = repository;
            this.contentsReader = contentsReader;
            this.stepPackageSchemaParser = stepPackageSchemaParser;
        }

        public async Task<Stream> GetStream(StepPackageIdentifier identifier, CancellationToken cancellationToken)
        {
            var content = await repository.GetStepPackageContents(identifier, cancellationToken);

            // The caller owns and disposes the returned stream.
            return new MemoryStream(content);
        }

        public async Task<IReadOnlyList<GetStepPackageResult>> GetStepPackages(IEnumerable<StepPackageIdentifier> identifiers, CancellationToken cancellationToken)
        {
            var results = new List<GetStepPackageResult>();

            // An identifier missing from the index gets a result with a null package at once and
            // is never sent to the repository. Such results therefore come first, before the
            // results built from repository metadata.
            var validIdentifiers = new List<StepPackageIdentifier>();
            foreach (var identifier in identifiers)
            {
                if (!index.Contains(identifier))
                {
                    results.Add(new GetStepPackageResult(identifier, null));
                    continue;
                }

                validIdentifiers.Add(identifier);
            }

            var stepPackageMetadataResults = await repository.GetStepPackageMetadata(validIdentifiers, cancellationToken);
            foreach (var metadata in stepPackageMetadataResults)
            {
                var id = metadata.GetStepPackageIdentifier();

                var actionTypes = Array.Empty<string>();

                if (metadata is DeploymentStepMetadata deploymentStep)
                {
                    var deploymentTarget = deploymentStep.GetAssociatedDeploymentTargetIdentifier();
                    // If we have a deployment target, go and get the supported discovery account types from our deployment target implementation
                    if (deploymentTarget is { Version: not null })
                    {
                        // Takes the highest indexed version of the target with the same major
                        // version. For example, a target of 2.0.0 with 2.0.0 and 2.4.1 indexed
                        // resolves to 2.4.1.
                        var latestForMajorVersion = GetLatestForMajorVersion(deploymentTarget.Id, deploymentTarget.Version.Major);
                        if (latestForMajorVersion is not null)
                        {
                            // The call recurses into the deployment-target branch below. Single
                            // expects exactly one result for this one identifier, which came from
                            // the index. If that result is not a target package, actionTypes stays
                            // empty.
                            var deploymentTargetStepPackageResult = await GetStepPackages(new[] { StepPackageIdentifier.Create(latestForMajorVersion.Id, latestForMajorVersion.Version) }, cancellationToken);
                            if (deploymentTargetStepPackageResult.Single().StepPackage is DeploymentTargetStepPackage deploymentTargetStepPackage)
                            {
                                actionTypes = deploymentTargetStepPackage.SupportedDiscoveryAccountTypes;
                            }
                        }
                    }

                    var packageWithCalculatedProps = new DeploymentStepStepPackage(deploymentStep, actionTypes);
                    results.Add(new GetStepPackageResult(id, packageWithCalculatedProps));
                    continue;
                }

                if (metadata is DeploymentTargetMetadata deploymentTarget2)
                {
                    (bool supportsDiscovery, string[] supportedAccountTypes) = await GetCalculatedDeploymentTargetMetadata(id, cancellationToken);

                    // Action types are the account types only when discovery is supported;
                    // otherwise they stay empty, while the account types are still passed on
                    // separately.
                    if (supportsDiscovery)
                    {
                        actionTypes = supportedAccountTypes;
                    }

                    var packageWithCalculatedProps = new DeploymentTargetStepPackage(deploymentTarget2, supportsDiscovery, supportedAccountTypes, actionTypes);
                    results.Add(new GetStepPackageResult(id, packageWithCalculatedProps));
                    continue;
                }

                // Metadata of any other kind aborts the whole call, including results already
                // gathered.
                throw new InvalidOperationException($"Retrieved and invalid step with identifier {id}");
            }

            return results;
        }

        public bool Contains(StepPackageIdentifier identifier)
        {
            return index.Contains(identifier);
        }

        /// <summary>
        /// Given a package id and a version, return the most recent version
        /// </summary>
        public StepPackageIdentifier? GetSpecificVersionOrLatest(string packageId, string? version)
        {
            // When version is null, every version of the package competes. Otherwise only an exact
            // match is kept, and the string is parsed again for each identifier. For example, with
            // 1.0.0, 1.2.0 and 2.0.0 indexed, null gives 2.0.0, "1.2.0" gives 1.2.0 and "1.5.0"
            // gives null.
            return index
                   .Where(identifier =>
                   {
                       return identifier.Id == packageId;
                   })
                   .Where(identifier => version == null || SemVerFactory.CreateVersion(version) == identifier.Version)
                   .MaxBy(identifier => identifier.Version);
        }

        public StepPackageIdentifier? GetLatest(string packageId)
        {
            return index
                   .Where(identifier => identifier.Id == packageId)
                   .MaxBy(identifier => identifier.Version);
        }

        /// <summary>
        /// Returns one entry per major version. For example, 1.0.0, 1.3.0 and 2.1.0 yield 1.3.0 and
        /// 2.1.0.
        /// </summary>
        public IEnumerable<StepPackageIdentifier> GetLatestForAllMajorVersions(string packageId)
            => index
                   .Where(identifier => identifier.Id == packageId)
                   .GroupBy(identifier => identifier.Version.Major)
                   .Select(g => g.MaxBy(identifier => identifier.Version))
                   .WhereNotNull();

        public StepPackageIdentifier? GetLatestForMajorVersion(string packageId, int majorVersion)
            => index
               .Where(identifier => identifier.Id == packageId)
               .Where(identifier => identifier.Version.Major == majorVersion)
               .MaxBy(identifier => identifier.Version);

        async Task<string> GetSchema(StepPackageIdentifier identifier,
                                     Stream contentStream,
                                     CancellationToken cancellationToken)
        {
            // The schema is the "inputs.json" entry in the archive. Any non-success read becomes
            // an InvalidOperationException that names the package.
            var schemaResult = await contentsReader.TryGetAsString(contentStream, "inputs.json", cancellationToken);
            if (schemaResult is not ISuccessResult<string> successReadResult)
            {
                throw new InvalidOperationException($"Could not load schema for step package {identifier}");
            }

            return successReadResult.Value;
        }

        /// <summary>
        /// Given a step package identifier, load the file associated with it and return the inferred metadata
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        async Task<(bool supportsDiscovery, string[] supportedAccountTypes )> GetCalculatedDeploymentTargetMetadata(
            StepPackageIdentifier identifier,
            CancellationToken cancellationToken)
        {
            // We don't have the file on the current instance, perhaps we can load it from the repository
            var contents = await repository.GetStepPackageContents(identifier, cancellationToken);

            using var contentsStream = new MemoryStream(contents);

            // Discovery support depends only on whether the archive has a "discovery.js" entry,
            // checked on the raw bytes. The schema is read through the stream instead.
            var supportsDiscovery = contentsReader.ContainsEntry(contents, "discovery.js");
            var schema = await GetSchema(identifier, contentsStream, cancellationToken);
            // All account types the parser yields for the schema are collected into an array.
            var supportedAccountTypes = await stepPackageSchemaParser.GetSupportedAccountTypes(schema, cancellationToken).ToArrayAsync(cancellationToken);

            return (supportsDiscovery, supportedAccountTypes);
        }
    }
}
