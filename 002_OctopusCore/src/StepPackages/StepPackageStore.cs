/*
 * Looks up step packages by id and version through the registry and pulls single named entries out
 * of the package stream using the contents reader. Public getters pick a fixed entry name and
 * delegate to one of two private paths. One path returns the entry as a stream, and the other
 * returns it as a string. Both resolve the package first through TryGet, which uses the exact
 * version or falls back to the latest. A lookup that cannot find the package returns a failed
 * result instead of throwing.
 */
using Octopus.Data;

namespace Octopus.Core.StepPackages
{
    public class StepPackageStore : IStepPackageStore
    {
        private readonly IStepPackageRegistry stepPackageRegistry;
        private readonly IStepPackageContentsReader contentsReader;

        public StepPackageStore(
            IStepPackageRegistry stepPackageRegistry,
            IStepPackageContentsReader contentsReader)
        {
            this.stepPackageRegistry = stepPackageRegistry;
            this.contentsReader = contentsReader;
        }

        /// <summary>
        /// Returns false with an empty array only when the registry returns null. An empty
        /// identifier list still returns true.
        /// </summary>
        public bool TryGetLatestVersionsForAllMajorVersions(string stepId, out string?[] versions)
        {
            versions = [];

            var identifiers = stepPackageRegistry.GetLatestForAllMajorVersions(stepId);

            if (identifiers != null)
            {
                // Each identifier's version is turned into its string form, one entry per major
                // version the registry returned.
                versions = identifiers.Select(x => x.Version.ToString()).ToArray();
                return true;
            }

            return false;
        }

        public string? TryGetLatestVersionForMajorVersion(string stepId, int majorVersion)
        {
            // Returns null when no package matches the id and major version.
            var identifier = stepPackageRegistry.GetLatestForMajorVersion(stepId, majorVersion);
            return identifier?.Version.ToString();
        }

        public async Task<IResult<Stream>> TryGetLogo(string stepId, string version, CancellationToken cancellationToken)
        {
            // Entry names are fixed file names looked up inside the package, so renaming a file in
            // packaged steps breaks the matching getter.
            return await TryGet(stepId, version, "logo.svg", cancellationToken);
        }

        public async Task<IResult<Stream>> TryGetStepUI(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGet(stepId, version, "ui.js", cancellationToken);
        }

        public async Task<IResult<Stream>> TryGetStepUIMap(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGet(stepId, version, "ui.js.map", cancellationToken);
        }

        public async Task<IResult<string>> TryGetValidation(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGetAsString(stepId, version, "validation.js", cancellationToken);
        }

        public async Task<IResult<string>> TryGetMigration(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGetAsString(stepId, version, "migration.js", cancellationToken);
        }

        public async Task<IResult<string>> TryGetInputSchema(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGetAsString(stepId, version, "inputs.json", cancellationToken);
        }

        public async Task<IResult<string>> TryGetMetadata(string stepId, string version, CancellationToken cancellationToken)
        {
            return await TryGetAsString(stepId, version, "metadata.json", cancellationToken);
        }

        private async Task<IResult<string>> TryGetAsString(string stepId, string version, string key, CancellationToken cancellationToken)
        {
            // Package lookup runs first. Only a located package stream is handed to the reader,
            // which reports its own failure when the entry is missing.
            var streamResult = await TryGet(stepId, version, cancellationToken);

            if (streamResult is ISuccessResult<Stream> success)
                return await contentsReader.TryGetAsString(success.Value, key, cancellationToken);

            var failure = streamResult as IFailureResult;
            // The failure from locating the package is passed through with its original message.
            return Result<string>.Failed(failure!.ErrorString);
        }

        private async Task<IResult<Stream>> TryGet(string stepId, string version, CancellationToken cancellationToken)
        {
            // The registry picks either the requested version or the latest one, and null means
            // neither exists.
            var identifier = stepPackageRegistry.GetSpecificVersionOrLatest(stepId, version);

            if (identifier != null)
                return Result<Stream>.Success(
                    await stepPackageRegistry.GetStream(identifier, cancellationToken)
                );

            // Both the id and the requested version go into the message so the caller can tell
            // which lookup failed.
            return Result<Stream>.Failed($"Could not locate step package with id {stepId} and version {version}");
        }

        private async Task<IResult<Stream>> TryGet(string stepId, string version, string key, CancellationToken cancellationToken)
        {
            var streamResult = await TryGet(stepId, version, cancellationToken);

            if (streamResult is ISuccessResult<Stream> success)
                return await contentsReader.TryGetEntryStream(success.Value, key, cancellationToken);

            // The locate failure is replaced with a message that also names the entry key, unlike
            // the string path, which keeps the original message.
            return Result<Stream>.Failed($"Could not locate step package item '{key}' from package id {stepId} and version {version}");
        }
    }
}
