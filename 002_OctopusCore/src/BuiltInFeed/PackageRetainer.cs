/*
 * Decides whether a package version should be kept under retention and, when it is kept, explains
 * why in readable text. Callers first register protecting references with KeepPackageVersion, then
 * call ShouldKeep for each package. Anything published at or after the cutoff is kept outright.
 * Older versions are kept only when a registered reference has the same ID and semantic version.
 * Release and runbook snapshot references are described separately and the two descriptions
 * joined, with wording that depends on whether only dashboard references count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Packages.Retention;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.BuiltInFeed
{
    public class PackageRetainer
    {
        /// <summary>
        /// Maps each package ID, compared ignoring case, to every reference registered for it. The
        /// same reference may be added more than once and is deduplicated on lookup.
        /// </summary>
        private readonly Dictionary<string, IList<RetainPackageReference>> knownPackageIdsAndVersionsToKeep;
        private readonly DateTimeOffset publishedAfter;
        /// <summary>
        /// Set when only dashboard references protect packages; it changes only the wording of
        /// reasons, not the keep decision.
        /// </summary>
        private readonly bool deleteAssociatedPackages;

        public PackageRetainer(DateTimeOffset date, bool deleteAssociated = false)
        {
            knownPackageIdsAndVersionsToKeep =
                new Dictionary<string, IList<RetainPackageReference>>(StringComparer.OrdinalIgnoreCase);
            this.publishedAfter = date;
            this.deleteAssociatedPackages = deleteAssociated;
        }

        public void KeepPackageVersion(RetainPackageReference retainPackageReference)
        {
            // Creates the list for a new ID on first use, so lists are never shared between IDs.
            if (!knownPackageIdsAndVersionsToKeep.TryGetValue(retainPackageReference.PackageId,
                    out var knownVersionsToKeep))
            {
                knownVersionsToKeep = new List<RetainPackageReference>();
                knownPackageIdsAndVersionsToKeep.Add(retainPackageReference.PackageId, knownVersionsToKeep);
            }

            knownVersionsToKeep.Add(retainPackageReference);
        }

        public ShouldKeepResult ShouldKeep(string packageId, string version, DateTimeOffset publishedDate)
        {
            // The cutoff itself counts as recent: a package published exactly at publishedAfter is
            // kept.
            if (publishedDate >= publishedAfter) return new ShouldKeepResult(true, "it was published after the cutoff date");
            var result = "";
            var retainPackageVersions = GetKnownPackageIdsAndVersionsToKeep(packageId, version);
            if (!retainPackageVersions.Any())
            {
                if (result != "") return new ShouldKeepResult(true, result);

                return new ShouldKeepResult(false, null);
            }

            var reasons = new List<string>();
            reasons.Add(ReasonForReleasePackageReferences(retainPackageVersions.OfType<ReleasePackageReference>().ToList()));
            reasons.Add(ReasonForRunbookPackageReferences(retainPackageVersions.OfType<RunbookSnapshotPackageReference>().ToList()));

            // Non-empty reasons are joined with a new line and "Also, ", so a package used by both
            // a release and a runbook snapshot gets two sentences. References of any other type
            // produce no reason, so a match made only of them still leads to deletion.
            result = string.Join(Environment.NewLine + "Also, ", reasons.Where(r => !string.IsNullOrEmpty(r)));

            if (result != "") return new ShouldKeepResult(true, result);

            return new ShouldKeepResult(false, null);
        }

        private string ReasonForRunbookPackageReferences(IReadOnlyList<RunbookSnapshotPackageReference> packageReferences)
        {
            var result = "";

            if (packageReferences.None())
            {
                return result;
            }

            // References with a fixed package ID are listed one by one, using each reference's
            // string form.
            var runbookWithPackageReference = packageReferences.Where(r => !r.DynamicReference).ToList();
            if (runbookWithPackageReference.Any())
            {
                result = deleteAssociatedPackages
                    ? "the package is used on the runbook dashboard in the following runbook " + "snapshot".Plural(runbookWithPackageReference.Count) + ": " +
                      string.Join(", ", runbookWithPackageReference)
                    : "the package is used in the following runbook " + "snapshot".Plural(runbookWithPackageReference.Count) + ": " +
                      string.Join(", ", runbookWithPackageReference);
            }

            // References whose package ID came from #{...} variables are described by the distinct
            // project names that made them, then listed. Example: two such snapshots from one
            // project give the singular project wording followed by both snapshots.
            var dynamicReferences = packageReferences.Where(r => r.DynamicReference).ToList();
            if (dynamicReferences.Any())
            {
                var names = dynamicReferences.Select(r => r.ProjectName).Distinct().ToArray();
                if (result != "") result += " and ";

                result += names.Length == 1
                    ? "the project " + names.First() +
                      " uses #{...} references in the package ID field, has run a runbook with this id before and currently uses"
                    : "the projects " + names.EnglishAnd() +
                      " use #{...} references in the package ID field, have run a runbook with this id before and currently use";
                result += " a package with this version in the following " + "runbook snapshot".Plural(dynamicReferences.Count) + ": " + string.Join(", ", dynamicReferences);
            }

            return result;
        }

        private string ReasonForReleasePackageReferences(IReadOnlyList<ReleasePackageReference> packageReferences)
        {
            var result = "";

            if (packageReferences.None())
            {
                return result;
            }

            // Same scheme as the runbook text: fixed references first, then dynamic ones, joined
            // with "and".
            var projectWithPackageReference = packageReferences.Where(r => !r.DynamicReference).ToList();
            if (projectWithPackageReference.Any())
            {
                result = deleteAssociatedPackages
                    ? "the package is used on the dashboard in the following " + "release".Plural(projectWithPackageReference.Count) + ": " +
                      string.Join(", ", projectWithPackageReference)
                    : "the package is used in the following " + "release".Plural(projectWithPackageReference.Count) + ": " +
                      string.Join(", ", projectWithPackageReference);
            }

            var dynamicReferences = packageReferences.Where(r => r.DynamicReference).ToList();
            if (dynamicReferences.Any())
            {
                var names = dynamicReferences.Select(r => r.ProjectName).Distinct().ToArray();
                if (result != "") result += " and ";

                result += names.Length == 1
                    ? "the project " + names.First() +
                      " uses #{...} references in the package ID field, has deployed a package with this id before and currently uses"
                    : "the projects " + names.EnglishAnd() +
                      " use #{...} references in the package ID field, have deployed a package with this id before and currently use";
                result += " a package with this version in the following " + "release".Plural(dynamicReferences.Count) + ": " + string.Join(", ", dynamicReferences);
            }

            return result;
        }

        private IReadOnlyList<RetainPackageReference> GetKnownPackageIdsAndVersionsToKeep(string packageId,
            string version)
        {
            if (!knownPackageIdsAndVersionsToKeep.ContainsKey(packageId)) return Array.Empty<RetainPackageReference>();

            // The version string is parsed as a semantic version, so registered versions match by
            // version equality rather than by text. An unregistered ID returns empty before any
            // parsing.
            var semVer = VersionFactory.CreateSemanticVersion(version);

            return knownPackageIdsAndVersionsToKeep[packageId]
                .Where(p => p.PackageVersion.Equals(semVer))
                .Distinct()
                .ToArray();
        }

        public class ShouldKeepResult
        {
            public ShouldKeepResult(bool shouldKeep, string? keepReason)
            {
                ShouldKeep = shouldKeep;
                KeepReason = keepReason;
            }

            public bool ShouldKeep { get; }
            /// <summary>
            /// Newtonsoft leaves KeepReason out of serialized output when it is null, as it is for
            /// every delete decision.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string? KeepReason { get; }
        }
    }
}
