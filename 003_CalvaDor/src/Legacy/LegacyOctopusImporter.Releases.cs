/*
 * Converts one legacy release document into a Release for a relevant project, renames a version
 * that project has already used, records package versions from its steps and stores it together
 * with a frozen deployment process and variable set built from the same document. The
 * duplicateReleases set is shared across calls, so each stored "ProjectId|version" key makes later
 * releases with that version take a new suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        void MapRelease(Document source, IDocumentSession session)
        {
            dynamic res = source.BodyDynamic;
            // Releases of projects that are not relevant are logged and skipped without storing
            // anything.
            if (!IsProjectRelevant(Map(res.ProjectId)))
            {
                log.Info("Ignoring release for project: " + res.ProjectId);
                return;
            }

            var release = new Release(res.Version, Map(res.ProjectId))
                          {
                              Assembled = (DateTimeOffset)res.Assembled,
                              ReleaseNotes = (string)res.ReleaseNotes,
                          };

            var releaseVersion = release.Version;
            var releaseNumber = 1;
            // Each suffix is appended to the original version, not stacked: if "1.0" is taken, try
            // "1.0-dup1", then "1.0-dup2"; for "1.0-beta", try "1.0-beta1", then "1.0-beta2".
            while (duplicateReleases.Contains(release.ProjectId + "|" + releaseVersion))
            {
                if (!release.Version.Contains("-"))
                    releaseVersion = release.Version + "-dup" + releaseNumber;
                else
                    releaseVersion = release.Version + releaseNumber;

                releaseNumber++;
            }

            if (release.Version != releaseVersion)
            {
                log.Info("Release " + release.Version + " of project " + res.ProjectId + " is a duplicate. It will be renamed to " + releaseVersion);
                release.Version = releaseVersion;
            }

            duplicateReleases.Add(release.ProjectId + "|" + releaseVersion);

            var allSteps = (System.Collections.IEnumerable) res.Steps;
            foreach (dynamic step in allSteps)
            {
                // A step whose package version is not a string adds no selected package.
                var nugetPackageVersion = step["NuGetPackageVersion"] as string;

                if (nugetPackageVersion != null)
                {
                    release.SelectedPackages.Add(new PackageStepVersion(step.Name, nugetPackageVersion));
                }
            }

            StoreMappedDocument(session, release, source);

            var deploymentProcess = (DeploymentProcess)ConvertStepsToDeploymentProcess(allMachines, res);
            deploymentProcess.ProjectId = release.ProjectId;
            var variableSet = (VariableSet) ConvertVariables(res);
            variableSet.OwnerId = release.ProjectId;
            // Store is given the snapshot id built from the project id, and Id is read afterwards
            // so the release can point at both snapshots.
            session.Store(deploymentProcess, snapshot(DeploymentProcess.GetIdForOwner(release.ProjectId)));
            session.Store(variableSet, snapshot(VariableSet.GetIdForOwner(release.ProjectId)));
            deploymentProcess.IsFrozen = true;
            variableSet.IsFrozen = true;

            release.ProjectDeploymentProcessSnapshotId = deploymentProcess.Id;
            release.ProjectVariableSetSnapshotId = variableSet.Id;

            release.LibraryVariableSetSnapshots.Add(new LibraryVariableSetSnapshot(LegacyVariableSetId, LegacyVariableSetSnapshotId));
            // The legacy library set is always linked, and the databases set is linked only when
            // hasSqlDatabases is set.
            if (hasSqlDatabases)
                release.LibraryVariableSetSnapshots.Add(new LibraryVariableSetSnapshot("libraryvariablesets-databases", "variablesets-databases"));
        }
    }
}
