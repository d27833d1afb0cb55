/*
 * Normalises and validates a release's version before it is stored. Spaces are removed, and a
 * version mask is resolved against the project's recent releases. The result must then parse as a
 * semantic version and must not already be used by another release of the same project; either
 * failure sets a bad-request veto.
 */
using System;
using System.Linq;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseNumberValidationRule : PersistenceRule<Release, ReleaseResource>
    {
        public override string Description => null;

        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Release release, ReleaseResource resource, ISpecialRuleContext context)
        {
            // Remove any whitespace from the version number
            release.Version = release.Version.Replace(" ", string.Empty);

            // The mask is resolved before validation, so only the concrete version it produces is
            // checked, never the mask itself.
            SetConcreteVersion(release);

            // An invalid version returns early, so the duplicate query never runs for it.
            if (IsInvalidSemanticVersion(release))
            {
                context.VetoResponse = ErrorResponse.BadRequest(
                    "The release number '" + release.Version +
                    "' does not appear to be a valid semantic version number. The version must consist of between 1 and 4 number only parts (separated by '.') before the optional pre-release part (after the '-'). e.g. 2, 2.1, 2.4.0.23, 2.4-beta and 1-beta.2");

                return;
            }

            if (IsDuplicateVersion(release))
            {
                context.VetoResponse = ErrorResponse.BadRequest("Release '" + release.Version +
                                                               "' already exists for this project. Please use a different version, or look at using a mask to auto-increment the number.");
            }
        }

        /// <summary>
        /// A version that is not a mask is left as it is.
        /// </summary>
        private void SetConcreteVersion(Release release)
        {
            if (!SemanticVersionMask.IsMask(release.Version))
            {
                return;
            }

            // Takes the first 1000 of the project's releases, newest assembled first, and parses
            // each version; releases beyond that list play no part in resolving the mask.
            var none = Transaction.Query<Release>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", release.ProjectId)
                .OrderByDescending("Assembled").ToList(0, 1000, out _).Select(v => v.Version).Select(v => VersionFactory.CreateSemanticVersion(v)).ToList();

            // Finds the latest existing version that best matches the mask.
            var bestMatchedLatestExistingVersion = SemanticVersionMask.GetLatestMaskedVersion(release.Version, none);
            // The mask is filled in from that matched version and written back to the release as a
            // string.
            release.Version = SemanticVersionMask.ApplyMask(release.Version, bestMatchedLatestExistingVersion).ToString();
        }

        /// <summary>
        /// A match on the release's own ID is ignored, so re-saving an existing release with its
        /// current version is not a duplicate.
        /// </summary>
        private bool IsDuplicateVersion(Release release)
        {
            return Transaction.Query<Release>()
                .Where("[ProjectId] = @projectId AND [Version] = @version")
                .Parameter("projectId", release.ProjectId)
                .Parameter("version", release.Version)
                .ToList()
                .Any(r => r.Id != release.Id);
        }

        /// <summary>
        /// TryCreateSemanticVersion reports failure instead of throwing, and the parsed value is
        /// discarded.
        /// </summary>
        private static bool IsInvalidSemanticVersion(Release release)
        {
            return !VersionFactory.TryCreateSemanticVersion(release.Version, out _);
        }
    }
}
