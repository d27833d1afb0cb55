/*
 * Shared steps for runbook snapshot handlers: building audit events, settling which package
 * versions a snapshot stores, and enforcing name uniqueness within a project.
 * ValidateSnapshotPackageVersions replaces the snapshot's SelectedPackages, and
 * ValidateSnapshotName may rename the snapshot by trimming, so both change the snapshot passed in
 * rather than returning a new one. Failures surface as DomainValidationException or
 * DomainException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.RunbookSnapshots
{
    public static class RunbookSnapshotHandlerHelpers
    {
        public static EventBuilder<RunbookSnapshot> CreateAuditEvent(
            RunbookSnapshot runbookSnapshot,
            Runbook runbook,
            Project project,
            EventCategory category)
        {
            // Only Created, Modified and Deleted map to a verb. Any other category throws
            // ArgumentOutOfRangeException before an event is built.
            var action = category switch
            {
                EventCategory.Created => "created",
                EventCategory.Modified => "modified",
                EventCategory.Deleted => "deleted",
                _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
            };

            // Produces text of the form "<runbook> (<snapshot>) in <project> was created", where
            // each name is a reference to its ID, and attaches the snapshot as the event's model.
            return Event.Build(category, runbookSnapshot.SpaceId)
                .AppendReference<RunbookIdentifier>(runbook.Name, runbook.Id)
                .Append(" (")
                .AppendReference<string>(runbookSnapshot.Name, runbookSnapshot.Id)
                .Append(") in ")
                .AppendReference<string>(project.Name, project.Id)
                .Append(" was " + action)
                .ForModel(runbookSnapshot);
        }

        public static void ValidateSnapshotPackageVersions(
            RunbookProcess runbookProcess,
            RunbookSnapshot runbookSnapshot,
            IReadOnlyList<SelectedPackage> incomingPackages,
            BaseTagTesterFactory tagTesterFactory,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // Copies the incoming list, so appending the filled-in packages below never alters the
            // caller's list.
            var providedPackages = new List<SelectedPackage>(incomingPackages);

            // Packages the caller left out get a version chosen by SpecifiedPackageVersionsRule,
            // evaluated with an empty variable collection. They are appended to the provided list,
            // so they go through the same validation as the caller's own packages.
            var packagesToFill = SpecifiedPackageVersionsRule
                .CheckAndReturnPackagesToFill(providedPackages, ReadOnlyVariableCollection.Empty, tagTesterFactory, null, runbookProcess)
                .Select(package => new SelectedPackage
                {
                    ActionName = package.ActionName,
                    PackageReferenceName = package.PackageReferenceName,
                    Version = package.Version
                })
                .ToList();
            providedPackages.AddRange(packagesToFill);

            // Validation covers enabled package actions and enabled deploy-release actions
            // together. Union drops any action that appears in both lists.
            var actions = runbookProcess.GetEnabledPackageActions()
                .Union(runbookProcess.GetEnabledDeployReleaseActions())
                .ToList();

            var result = PackageValidatorAndNormaliser.ValidateAndNormalisePackagesForProcess(actions, providedPackages);
            // Each validation error becomes a ValidationFailure with an empty property name, and
            // all of them are thrown together in one DomainValidationException.
            if (result is IFailureResult failure)
            {
                throw new DomainValidationException(
                    new ValidationResult(failure.Errors.Select(error => new ValidationFailure(string.Empty, error))));
            }

            // On success, the normalised versions replace the snapshot's package list wholesale,
            // so no earlier selections survive. If the result is neither a failure nor a success,
            // the list is left as it was.
            if (result is ISuccessResult<IReadOnlyList<PackageStepVersion>> success)
            {
                runbookSnapshot.SelectedPackages.Clear();
                runbookSnapshot.SelectedPackages.AddRange(success.Value);
            }

            // A provided package with a null reference name is compared as empty, so ("Deploy",
            // null) becomes the key ("Deploy", "") and matches a stored entry with an empty
            // reference name. Anything unmatched was not kept by normalisation and is only logged
            // as a warning, never rejected.
            var selectedPackages = runbookSnapshot.SelectedPackages
                .Select(x => (x.ActionName, x.PackageReferenceName))
                .ToHashSet();

            foreach (var package in providedPackages.Where(providedPackage =>
                         !selectedPackages.Contains((providedPackage.ActionName, providedPackage.PackageReferenceName ?? string.Empty))))
            {
                logger.Warning(
                    "For RunbookSnapshot {RunbookSnapshotName} in Project {ProjectId}: Package ({ActionName}, {PackageReferenceName}, {Version}) was provided but does not match any required packages in the runbook process. This package will not be stored in the runbook snapshot.",
                    runbookSnapshot.Name,
                    runbookSnapshot.ProjectId,
                    package.ActionName,
                    package.PackageReferenceName ?? string.Empty,
                    package.Version);
            }
        }

        public static async Task ValidateSnapshotName(
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            RunbookSnapshot runbookSnapshot,
            CancellationToken cancellationToken)
        {
            // The name is trimmed through ChangeName before the check, so " v1 " is stored as "v1"
            // and then collides with an existing "v1".
            runbookSnapshot.ChangeName(runbookSnapshot.Name.Trim());
            if (await IsDuplicateName(runbookSnapshotStore, runbookSnapshot, cancellationToken))
            {
                throw new DomainException(
                    "RunbookSnapshot '" + runbookSnapshot.Name + "' already exists for this project. Please use a different name, or look at using a mask to auto-increment the number.");
            }
        }

        static async Task<bool> IsDuplicateName(
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            RunbookSnapshot runbookSnapshot,
            CancellationToken cancellationToken)
        {
            // A clash needs the same project and the same name but a different Id, so saving an
            // existing snapshot under its own name does not count as a duplicate.
            return await runbookSnapshotStore.Query()
                .Where(existingRunbookSnapshot =>
                    existingRunbookSnapshot.ProjectId == runbookSnapshot.ProjectId
                    && existingRunbookSnapshot.Name == runbookSnapshot.Name
                    && existingRunbookSnapshot.Id != runbookSnapshot.Id)
                .AnyAsync(cancellationToken);
        }
    }
}
