/*
 * Turns a requested release number into the concrete version stored on a new release, and rejects
 * it if it is not a valid Octopus version or already exists in the project. ResolveVersion first
 * strips whitespace, then resolves any mask against the project's existing releases, and only then
 * validates and checks for duplicates. The order matters because the checks must run on the final
 * string, not on the mask. The parsers and the regex are shared static instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Features.Projects.Releases
{
    internal static class ReleaseNumberValidationRule
    {
        /// <summary>
        /// Shared, stateless-by-use parsers reused across calls instead of being built per request.
        /// </summary>
        static readonly OctopusVersionMaskParser OctopusVersionMaskParser = new OctopusVersionMaskParser();
        static readonly OctopusVersionParser OctopusVersionParser = new OctopusVersionParser();
        /// <summary>
        /// Matches when the first non-space character, after an optional 'v' or 'V', is a digit,
        /// e.g. "v1.2" or " 3.#{Minor}" match but "#{Major}.2.3" does not.
        /// </summary>
        static readonly Regex StartsWithNumericComponent = new Regex(@"^\s*[vV]?\s*\d");

        public static async Task<string> ResolveVersion(IReadOnlyDocumentStore<Release, ReleaseId> releaseStore, ProjectId projectId, string requestedVersion, CancellationToken cancellationToken)
        {
            var sanitisedRequestedVersion = SanitizeVersionString(requestedVersion);
            var resolvedVersion = await GetConcreteVersion(releaseStore, projectId, sanitisedRequestedVersion, cancellationToken);
            // Validity is judged on the resolved version, so a valid mask that expands to an
            // invalid version is still rejected here.
            if (IsInvalidVersion(resolvedVersion))
            {
                throw new DomainException("The release number '" + resolvedVersion + "' does not appear to be a valid version number. The version must consist of between 1 and 4 number only parts before the optional pre-release part. e.g. 2, 2.1, 2.4.0.23, 2.4-beta and 1-beta.2");
            }

            // The duplicate check is an exact string comparison against stored versions within the
            // same project only.
            if (await IsDuplicateVersion(releaseStore, projectId, resolvedVersion, cancellationToken))
            {
                throw new DomainException("Release '" + resolvedVersion + "' already exists for this project. Please use a different version, or look at using a mask to auto-increment the number.");
            }

            return resolvedVersion;
        }

        static async Task<string> GetConcreteVersion(IReadOnlyDocumentStore<Release, ReleaseId> releaseStore, ProjectId projectId, string requestedVersion,
            CancellationToken cancellationToken)
        {
            // Non-mask input is returned unchanged and no releases are loaded.
            var parsedMask = OctopusVersionMaskParser.Parse(requestedVersion);
            if (!parsedMask.IsMask)
            {
                return requestedVersion;
            }

            // Only Version and Assembled are fetched from the store; parsing happens in memory
            // afterwards.
            var releases = (await releaseStore.Query()
                    .Where(r => r.ProjectId == projectId)
                    .Select(r => new { Version = r.Version, Assembled = r.Assembled })
                    .ToListAsync(cancellationToken))
                .Select(r => new ReleaseVersionInfo(OctopusVersionParser.Parse(r.Version), r.Assembled))
                .ToList();

            // With no prior releases the mask is applied to nothing, so the mask alone decides the
            // result.
            if (releases.Count == 0)
                return OctopusVersionMaskParser.ApplyMask(requestedVersion, null)
                    .ToString();

            var matchingVersions = parsedMask.GetLatestMaskedVersions(releases.Select(r => r.Version).ToList());
            // Several matches are narrowed to the one whose release was assembled most recently;
            // with none, FirstOrDefault gives null and ApplyMask gets no base version.
            var matchedReleaseVersion = matchingVersions.Count > 1
                ? GetNewestVersionByAssembledDate(releases, matchingVersions)
                : matchingVersions.FirstOrDefault();

            return OctopusVersionMaskParser.ApplyMask(requestedVersion, matchedReleaseVersion).ToString();
        }

        record ReleaseVersionInfo(IVersion Version, DateTimeOffset Assembled);

        static IVersion GetNewestVersionByAssembledDate(List<ReleaseVersionInfo> releases, List<IVersion> candidateVersions)
        {
            // Candidate lookup relies on IVersion equality; among releases holding a candidate
            // version, the latest Assembled date wins.
            var candidateVersionsSet = candidateVersions.ToHashSet();
            return releases
                .Where(r => candidateVersionsSet.Contains(r.Version))
                .OrderByDescending(r => r.Assembled)
                .First()
                .Version;
        }

        static async Task<bool> IsDuplicateVersion(IReadOnlyDocumentStore<Release, ReleaseId> releaseStore, ProjectId projectId, string version, CancellationToken cancellationToken)
        {
            return await releaseStore.Query()
                .Where(r => r.ProjectId == projectId && r.Version == version)
                .AnyAsync(cancellationToken);
        }

        static bool IsInvalidVersion(string version)
        {
            return null == VersionFactory.TryCreateOctopusVersion(version);
        }

        static string SanitizeVersionString(string version)
        {
            if (string.IsNullOrEmpty(version))
                return version;
            
            // Removes every whitespace character, not just leading and trailing, so " 1.2 .3 "
            // becomes "1.2.3"; null and empty pass through.
            return new string(version.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        internal static bool TemplatedVersionCanBeAutoIncremented(string version)
        {
            // If the major version starts with a template, i.e. #{Major}.2.3, we _really_ don't know
            // if it might roll over to a new major version, such as choosing '2' or '3'
            return StartsWithNumericComponent.IsMatch(version);
        }
    }
}
