/*
 * Applies the built-in feed's retention policy by deleting packages published before a cutoff that
 * no release or runbook reference protects. Execute asks BuildRetainer for a PackageRetainer
 * loaded with the protecting references. It then hands the repository a predicate that consults
 * the retainer for each package, plus an event builder that records each deletion. When the feed
 * has no DeleteUnreleasedPackagesAfterDays setting, no retainer is built and nothing is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Packages.Retention;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;

namespace Octopus.Core.BuiltInFeed
{
    public class BuiltInPackageRepositoryCleaner : IBuiltInPackageRepositoryCleaner
    {
        readonly IBuiltInPackageRepository repository;
        private readonly IClock clock;

        public BuiltInPackageRepositoryCleaner(IBuiltInPackageRepository repository, IClock clock)
        {
            this.repository = repository;
            this.clock = clock;
        }

        public async Task Execute(IReadOnlyCollection<RetainPackageReference> packagesOnDashboard,
            IReadOnlyCollection<RetainPackageReference> packagesBeingUsed,
            CancellationToken cancellationToken,
            ITaskLog taskLog)
        {
            taskLog.Info("Applying retention policies to the built-in package repository.");

            var retainer = await BuildRetainer(packagesOnDashboard, packagesBeingUsed, taskLog, cancellationToken);
            if (retainer == null)
            {
                taskLog.Info("Retention policy for unreleased packages has not been configured. You can set this from the Library > Packages page.");
                return;
            }

            // The predicate returns true for packages to delete and logs the decision for every
            // package either way. A package with no published date is judged as published now,
            // which is at or after the cutoff, so it is kept.
            await repository.RemovePackagesWhere(
                cancellationToken,
                taskLog,
                package =>
                {
                    var checkResult = retainer.ShouldKeep(package.PackageId, package.Version.ToString(), package.Published ?? clock.GetUtcTime());
                    taskLog.Info($"{package.PackageId}.{package.Version} was published on {package.Published}. It will be {(checkResult.ShouldKeep ? "kept because " + checkResult.KeepReason : "deleted")}.");
                    return !checkResult.ShouldKeep;
                },
                package => Event.Build(EventCategory.PackageDeletedByRetention, package.SpaceId)
                    .Append("Package ")
                    .Append(package.PackageId)
                    .Append(" version ")
                    .Append(package.Version.ToString())
                    .Append(" was deleted from the built-in repository due to the package repository retention policy")
            );
        }

        /// <summary>
        /// Returns null to signal that retention is switched off for the feed.
        /// </summary>
        async Task<PackageRetainer?> BuildRetainer(
            IReadOnlyCollection<RetainPackageReference> packagesOnDashboard,
            IReadOnlyCollection<RetainPackageReference> packagesBeingUsed,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var feed = await repository.GetFeed(cancellationToken);
            if (feed.DeleteUnreleasedPackagesAfterDays == null) return null;
            // The cutoff is UTC now minus the configured days. Example: a setting of 30 makes
            // packages published more than 30 days ago candidates for deletion.
            var dateTime = clock.GetUtcTime().AddDays(-feed.DeleteUnreleasedPackagesAfterDays.Value);
            var retainer = new PackageRetainer(dateTime, feed.DeletePackagesAssociatedWithReleases ?? false);

            taskLog.Verbose($"Packages uploaded before {dateTime}{(feed.DeletePackagesAssociatedWithReleases ?? false ? ", and not used by any releases on the dashboard" : ", and not used by any active release")}, will be deleted.");

            // When DeletePackagesAssociatedWithReleases is set, only dashboard references protect
            // a package, so packages used only by other releases can be removed. Otherwise every
            // reference in use protects it.
            if (feed.DeletePackagesAssociatedWithReleases ?? false)
            {
                foreach (var retainPackageReference in packagesOnDashboard)
                {
                    retainer.KeepPackageVersion(retainPackageReference);
                }
            }
            else
            {
                foreach (var retainPackageReference in packagesBeingUsed)
                {
                    retainer.KeepPackageVersion(retainPackageReference);
                }
            }

            return retainer;
        }
    }
}
