/*
 * Checks a release before it is stored. A masked version is first turned into a concrete number
 * based on the project's recent releases. The result must then parse as a semantic version and
 * must not already belong to another release in the same project. A failure sets a bad-request
 * veto on the context instead of throwing. Both database queries go through the Transaction
 * property.
 */
using System.Linq;
using Octopus.Client.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseNumberSupportsMasksAndMustBeUniqueRule : PersistenceRule<Release, ReleaseResource>
    {
        public override string Description
        {
            get { return null; }
        }

        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Release release, ReleaseResource resource, ISpecialRuleContext context)
        {
            if (SemanticVersionMask.IsMask(release.Version))
            {
                int total;
                // Only the 100 most recently assembled releases of the project are read, so older
                // releases outside that page cannot affect how the mask resolves.
                var availableVersions = Transaction.Query<Release>()
                                                   .Where("[ProjectId] = @projId")
                                                   .Parameter("projId", release.ProjectId)
                                                   .OrderBy("Assembled desc")
                                                   .ToList(0, 100, out total)
                                                   .Select(v => v.Version)
                                                   .Select(v => SemanticVersion.Parse(v, false))
                                                   .ToList();
                var latest = SemanticVersionMask.GetLatestMaskedVersion(release.Version, availableVersions);
                // Version is overwritten here, before validation, so the checks below see the
                // concrete number rather than the mask.
                release.Version = SemanticVersionMask.ApplyMask(release.Version, latest).ToString();
            }

            SemanticVersion ignored;
            // Returning early on an invalid number skips the uniqueness query.
            if (!SemanticVersion.TryParse(release.Version, out ignored, false))
            {
                context.VetoResponse = ErrorResponse.BadRequest(string.Format("The release number '{0}' does not appear to be a valid semantic version number. At a minimum, release numbers require at least two parts, such as '1.3'.", release.Version));
                return;
            }

            var versions = Transaction.Query<Release>()
                                      .Where("[ProjectId] = @projId and [Version] = @version")
                                      .Parameter("projId", release.ProjectId)
                                      .Parameter("version", release.Version)
                                      .ToList();

            // The release's own Id is excluded. Re-saving release X as 1.3 when X already holds
            // 1.3 passes, but a different release asking for 1.3 is vetoed.
            if (versions.Count > 0 && versions.Any(e => e.Id != release.Id))
            {
                context.VetoResponse = ErrorResponse.BadRequest(string.Format("Release '{0}' already exists for this project. Please use a different version, or look at using a mask to auto-increment the number.", release.Version));
            }
        }
    }
}
