/*
 * Collects build information for a release from the packages selected for its steps, using two
 * sources. For deploy-release steps, it copies the stored build information of the release in the
 * referenced project whose version matches the selected version. For other package steps, it loads
 * stored build information records by package ID and version and runs every work item link mapper
 * over them. If any non-disabled mapper fails while records exist, the whole result fails.
 * Otherwise each record gains work item links and commit links from the first enabled commit link
 * mapper for its VCS type, and both sources are merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.BuildInformation;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.WorkItems;
using Octopus.Variables;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Results;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Versioning.Semver;
using Octostache;
using Serilog;
using Octopus.Core.FeatureToggles;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ReleaseBuildInformationCalculator : IReleaseBuildInformationCalculator
    {
        /// <summary>
        /// When this toggle is enabled, the calculation returns an empty successful list and runs
        /// no queries.
        /// </summary>
        private readonly DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle disableBuildInformationOnReleasesAndDeploymentsFeatureToggle;
        private readonly IEnumerable<IWorkItemLinkMapper> mappers;
        private readonly ILogger logger;
        /// <summary>
        /// For each record, the first enabled mapper whose VcsType equals the record's VcsType
        /// builds its commit URLs.
        /// </summary>
        private readonly IEnumerable<Octopus.Core.BuildInformation.ICommitLinkMapper> commitLinkMappers;

        public ReleaseBuildInformationCalculator(DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle disableBuildInformationOnReleasesAndDeploymentsFeatureToggle,
            IEnumerable<IWorkItemLinkMapper> mappers,
            ILogger logger,
            IEnumerable<Octopus.Core.BuildInformation.ICommitLinkMapper> commitLinkMappers)
        {
            this.disableBuildInformationOnReleasesAndDeploymentsFeatureToggle = disableBuildInformationOnReleasesAndDeploymentsFeatureToggle;
            this.mappers = mappers;
            this.logger = logger;
            this.commitLinkMappers = commitLinkMappers;
        }

        public IResult<List<ReleasePackageVersionBuildInformation>> DetermineBuildInformation(IOctopusQueryExecutor queryExecutor,
            Project project,
            string releaseVersion,
            IEnumerable<IPackageStepVersion> releaseSelectedPackages,
            IReadOnlyList<DeploymentAction> packageActions,
            VariableCollection releaseVariable)
        {
            // The empty result is a success, so releases can still be created without any build
            // information.
            if (disableBuildInformationOnReleasesAndDeploymentsFeatureToggle.IsEnabled)
                return Result.Success(new List<ReleasePackageVersionBuildInformation>());
            
            // Package IDs on actions may hold variable expressions, so they are evaluated against
            // the release variables before being used for matching.
            var variableDictionary = releaseVariable.ToDictionary();
            var releasePackageVersionBuildInformation = releaseSelectedPackages
                .SelectMany(selectedPackage => GetReleasePackageVersionBuildInformationFromProject(queryExecutor, packageActions, selectedPackage, variableDictionary))
                .ToList();
            // GetPackageVersion returns null for deploy-release actions and for steps with no
            // matching reference, so only ordinary package steps remain.
            var packageVersions = releaseSelectedPackages
                .Select(x => GetPackageVersion(x, packageActions, variableDictionary))
                .Where(x => x != null)
                .ToList();

            var packageIds = packageVersions.Select(x => x.PackageId).ToList();
            // One query fetches every record for the collected package IDs.
            // FindReleaseBuildInformationPayloads then narrows them by package ID and version in
            // memory.
            var buildInformationForPackageId = queryExecutor.AsUserWithAllPermissions().Query<BuildInformationPersistenceModel>().Where(i => packageIds.Contains(i.PackageId)).ToList();
            var releaseBuildInformation = packageVersions
                .SelectMany(packageVersion => FindReleaseBuildInformationPayloads(packageVersion, buildInformationForPackageId))
                .ToList();

            var buildInformationCollection = releaseBuildInformation
                .Select(b => b.OctopusBuildInformation)
                .ToArray();
            // Every mapper runs over the same array. Name holds the mapper's CommentParser and is
            // used as the label in errors.
            var workItemLinkMappersResult = mappers
                .Select(mapper => new { Name = mapper.CommentParser, Result = mapper.MapMany(buildInformationCollection) })
                .ToArray();
            var successfulWorkItemLinkMapperResults = workItemLinkMappersResult.Where(item => item.Result is ISuccessResult).ToArray();
            var failedWorkItemLinkMapperResults = workItemLinkMappersResult.Where(item => item.Result is IFailureResult).ToArray();
            // Successful results are cast to ISuccessResult<ParsedWorkItem[]>, so each mapper's
            // success value must be that type.
            var workItemsFromAllSuccessfulMappers = successfulWorkItemLinkMapperResults.SelectMany(pc => ((ISuccessResult<ParsedWorkItem[]>)pc.Result).Value).ToArray();
            // Failures of type IFailureResultFromDisabledExtension are not treated as errors, so
            // only the remaining failures can stop the calculation.
            var enabledMappers = failedWorkItemLinkMapperResults.Where(r => r.Result is not IFailureResultFromDisabledExtension).ToArray();

            // Mapper failures matter only when records were found. For example, with two mappers
            // where one fails with "timeout" and the other is disabled, the result fails with the
            // single message "<name>: timeout".
            if (releaseBuildInformation.Any() && enabledMappers.Any())
            {
                foreach (var workItemLinkMapperResult in enabledMappers)
                    logger.Error("Unable to retrieve some of the work item data. {Mapper}: {Error}", workItemLinkMapperResult.Name, ((IFailureResult)workItemLinkMapperResult.Result).ErrorString);
                return Result<List<ReleasePackageVersionBuildInformation>>.Failed(enabledMappers.Select(f => $"{f.Name}: {((IFailureResult)f.Result).ErrorString}").ToArray());
            }

            var releasePackageVersionBuildInformationModels = releaseBuildInformation
                .Select(m =>
                {
                    // A work item belongs to a record when its commit ID and VCS root both match.
                    // Sorting and then Distinct remove links found through several commits or
                    // several mappers.
                    var workItemLinks = m.OctopusBuildInformation.Commits
                        .SelectMany(c => workItemsFromAllSuccessfulMappers.Where(pc => c.Id == pc.Commit.Id && m.OctopusBuildInformation.VcsRoot == pc.VcsRoot))
                        .Select(wi => wi.WorkItemLink)
                        .OrderBy(wir => wir)
                        .Distinct()
                        .ToArray();
                    return Result.Success(
                        new ReleasePackageVersionBuildInformation
                        {
                            PackageId = m.PackageId,
                            Version = m.Version.ToString(),
                            BuildEnvironment = m.OctopusBuildInformation.BuildEnvironment,
                            BuildNumber = m.OctopusBuildInformation.BuildNumber,
                            BuildUrl = m.OctopusBuildInformation.BuildUrl,
                            Branch = m.OctopusBuildInformation.Branch,
                            VcsType = m.OctopusBuildInformation.VcsType,
                            VcsRoot = m.OctopusBuildInformation.VcsRoot,
                            VcsCommitNumber = m.OctopusBuildInformation.VcsCommitNumber,
                            VcsCommitUrl = commitLinkMappers.FirstOrDefault(lm => lm.VcsType == m.OctopusBuildInformation.VcsType && lm.IsEnabled)
                                ?.Map(m.OctopusBuildInformation, m.OctopusBuildInformation.VcsCommitNumber),
                            WorkItems = workItemLinks,
                            Commits = GenerateCommitDetails(m.OctopusBuildInformation, commitLinkMappers.FirstOrDefault(lm => lm.VcsType == m.OctopusBuildInformation.VcsType && lm.IsEnabled))
                                .ToArray()
                        });
                })
                .ToList();
            // Union drops entries that are equal under the type's default equality. Every model
            // built above is a success, so OfType keeps all of them.
            var r = releasePackageVersionBuildInformation.Union(releasePackageVersionBuildInformationModels.OfType<ISuccessResult<ReleasePackageVersionBuildInformation>>().Select(r => r.Value)).ToList();

            // Finding nothing is only logged. The result is still a success.
            if (mappers.Any(m => m.IsEnabled) && r.None())
                logger.Information("No build information located for release {Version} of project {Project}", releaseVersion, project.Name);

            return Result.Success(r);
        }

        /// <summary>
        /// Finds the single deploy-release action that has the step's action name and a package
        /// reference whose name matches ignoring case. A null reference name matches an empty name.
        /// SingleOrDefault throws if more than one reference matches.
        /// </summary>
        private IEnumerable<ReleasePackageVersionBuildInformation> GetReleasePackageVersionBuildInformationFromProject(IOctopusQueryExecutor queryExecutor,
            IReadOnlyList<DeploymentAction> packageActions,
            IPackageStepVersion selectedPackage,
            VariableDictionary variableDictionary)
        {
            var packageId = variableDictionary.Evaluate(packageActions
                .SelectMany(packageAction => packageAction.Packages.Where(packageReference => packageAction.IsDeployReleaseAction() && selectedPackage.ActionName == packageAction.Name && packageReference.Name.Equals(selectedPackage.PackageReferenceName ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
                .SingleOrDefault()?.PackageId);
            if (packageId == null)
                return new List<ReleasePackageVersionBuildInformation>();

            // The evaluated package ID is turned into a project ID, and that project's releases
            // are loaded before filtering. The selected version must equal the release version
            // exactly as a string, and two releases with that version would make SingleOrDefault
            // throw.
            var release = queryExecutor.AsUserWithAllPermissions().Query<Release>().Where(r => r.ProjectId == packageId.ToProjectId()).ToList().SingleOrDefault(r => selectedPackage.Version == r.Version);
            if (release == null)
                return new List<ReleasePackageVersionBuildInformation>();
            // The release's stored build information is returned as is, without work item mapping
            // or commit links from this calculation.
            return release.BuildInformation;
        }

        /// <summary>
        /// Does the same lookup as the method above, but only for actions that are not
        /// deploy-release actions. It pairs the evaluated package ID with the selected version
        /// string.
        /// </summary>
        private PackageVersion GetPackageVersion(IPackageStepVersion selectedPackage, IReadOnlyList<DeploymentAction> packageActions, VariableDictionary variableDictionary)
        {
            var packageId = variableDictionary.Evaluate(packageActions
                .SelectMany(packageAction => packageAction.Packages.Where(packageReference => packageAction.IsDeployReleaseAction() == false && selectedPackage.ActionName == packageAction.Name && packageReference.Name.Equals(selectedPackage.PackageReferenceName ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
                .SingleOrDefault()?.PackageId);
            if (packageId == null)
                return null;

            return new PackageVersion {PackageId = packageId, Version = selectedPackage.Version};
        }

        private IEnumerable<BuildInformationPersistenceModel> FindReleaseBuildInformationPayloads(PackageVersion packageVersion, List<BuildInformationPersistenceModel> buildInformationForPackageId)
        {
            // If the version string does not parse as a semantic version, TryCreateVersion gives
            // null and the exact string comparison below is used.
            var semanticPackageVersion = SemVerFactory.TryCreateVersion(packageVersion.Version);
            // Package IDs are compared ignoring case. Versions are compared semantically when the
            // selected version parsed, and otherwise by matching the record version's ToString
            // against the selected string.
            return buildInformationForPackageId.Where(i => string.Equals(i.PackageId, packageVersion.PackageId, StringComparison.OrdinalIgnoreCase) && (semanticPackageVersion != null ? i.Version.CompareTo(semanticPackageVersion) == 0 : i.Version.ToString() == packageVersion.Version));
        }

        /// <summary>
        /// Produces one entry per commit, in the record's commit order. LinkUrl is null when no
        /// mapper is passed.
        /// </summary>
        internal static IEnumerable<CommitDetails> GenerateCommitDetails(OctopusBuildInformation buildInformation, Octopus.Core.BuildInformation.ICommitLinkMapper commitLinkMapper) =>
            buildInformation.Commits.Select(c => new CommitDetails
            {
                Id = c.Id,
                LinkUrl = commitLinkMapper?.Map(buildInformation, c.Id),
                Comment = c.Comment
            });
        
        /// <summary>
        /// Holds an evaluated package ID and the selected version string between the step lookup
        /// and the record query.
        /// </summary>
        private class PackageVersion
        {
            public string PackageId { get; set; }
            public string Version { get; set; }
        }
    }
}
