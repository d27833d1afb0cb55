/*
 * Fetches per-version step artifacts by step id and version. The logo, UI and UI map come back as
 * streams. The input schema, validation, migration and metadata come back as strings. Each is
 * wrapped in an IResult.
 */
using Octopus.Data;
using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageStore
    {
        /// <summary>
        /// Uses the try pattern: the bool reports success, and the out array carries the latest
        /// version for each major version.
        /// </summary>
        bool TryGetLatestVersionsForAllMajorVersions(string stepId, out string[] versions);
        Task<IResult<Stream>> TryGetLogo(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<Stream>> TryGetStepUI(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<Stream>> TryGetStepUIMap(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<string>> TryGetInputSchema(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<string>> TryGetValidation(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<string>> TryGetMigration(string stepId, string version, CancellationToken cancellationToken);
        Task<IResult<string>> TryGetMetadata(string stepId, string version, CancellationToken cancellationToken);
        /// <summary>
        /// Returns a plain string rather than a bool or an IResult.
        /// </summary>
        string TryGetLatestVersionForMajorVersion(string stepId, int majorVersion);
    }
}
