using Octopus.Core.FeatureToggles;
using Newtonsoft.Json;
using Octopus.Core.BuildInformation;
using Octopus.Core.Features.BuildInformation;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class DeploymentWorkItemCalculator : IDeploymentWorkItemCalculator
{
    readonly DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle disableBuildInformationOnReleasesAndDeploymentsFeatureToggle;
    readonly TagTesterFactory tagTesterFactory;
    readonly IVariableLoader variableLoader;

    public DeploymentWorkItemCalculator(
        DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle disableBuildInformationOnReleasesAndDeploymentsFeatureToggle,
        TagTesterFactory tagTesterFactory,
        IVariableLoader variableLoader)
    {
        this.disableBuildInformationOnReleasesAndDeploymentsFeatureToggle = disableBuildInformationOnReleasesAndDeploymentsFeatureToggle;
        this.tagTesterFactory = tagTesterFactory;
        this.variableLoader = variableLoader;
    }

    public async Task<List<ReleaseChanges>> GetDeploymentReleaseNotes(
        IOctopusQueryExecutor queryExecutor,
        Release release,
        IReadOnlyCollection<Release> releasesForProject,
        DeploymentEnvironmentBase environment,
        Tenant? tenant,
        bool discreteChannelRelease,
        CancellationToken cancellationToken)
    {
        HashSet<string> releasePackageIds = [];

        if (!disableBuildInformationOnReleasesAndDeploymentsFeatureToggle.IsEnabled)
        {
            var deploymentProcessSnapshot = queryExecutor.AsUserWithAllPermissions().Load<DeploymentProcess, DeploymentProcessIdentifier>(release.ProjectDeploymentProcessSnapshotId);
            var packageActions = deploymentProcessSnapshot.GetEnabledPackageActions();
            var releaseSelectedPackages = release.SelectedPackages;
            var variables = await variableLoader.LoadForRelease(release, cancellationToken);
            var variableDictionary = variables.ToDictionary();
            releasePackageIds = releaseSelectedPackages
                .Select(selectedPackage =>
                {
                    var matchingPackageId = packageActions
                        .SelectMany(packageAction =>
                        {
                            return packageAction.Packages.Where(packageReference =>
                            {
                                return !packageAction.IsDeployReleaseAction() &&
                                       selectedPackage.ActionName == packageAction.Name &&
                                       packageReference.Name.Equals(selectedPackage.PackageReferenceName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                            });
                        })
                        .SingleOrDefault()
                        ?.PackageId;

                    return variableDictionary.Evaluate(matchingPackageId);
                })
                .Where(x => x != null)
                .Select(x => x!)
                .Concat(release.BuildInformation.Select(p => p.PackageId))
                .ToHashSet();
        }

        return CleanupDuplicateCommitsAndWorkItems(ReleasesForScope(queryExecutor, release, releasesForProject, environment, tenant, discreteChannelRelease)
            .Select(r => new ReleaseChanges(r.Version)
            {
                ReleaseNotes = r.ReleaseNotes,
                VersionBuildInformation = disableBuildInformationOnReleasesAndDeploymentsFeatureToggle.IsEnabled
                    ? []
                    : r.BuildInformation.Where(b => releasePackageIds.Contains(b.PackageId)).ToArray()
            }).ToList());
    }

    public static List<ReleaseChanges> CleanupDuplicateCommitsAndWorkItems(List<ReleaseChanges> releaseChanges) => ReleaseChangesCalculator.CleanupDuplicateCommits(releaseChanges, out _, out _);

    static List<Release> ReleasesForScope(
        IOctopusQueryExecutor queryExecutor,
        Release release,
        IReadOnlyCollection<Release> releasesForProject,
        DeploymentEnvironmentBase environment,
        Tenant? tenant,
        bool discreteChannelRelease)
    {
        var deploymentsForThisChannelAndProjectAndEnvironmentQuery = queryExecutor.AsUserWithAllPermissions()
            .Query<Deployment>()
            .Where(d => d.ProjectId == release.ProjectId && d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId());

        if (discreteChannelRelease)
        {
            deploymentsForThisChannelAndProjectAndEnvironmentQuery = deploymentsForThisChannelAndProjectAndEnvironmentQuery.Where(d => d.ChannelId == release.ChannelId);
        }

        if (tenant != null)
        {
            deploymentsForThisChannelAndProjectAndEnvironmentQuery = deploymentsForThisChannelAndProjectAndEnvironmentQuery.Where(d => d.TenantId == tenant.Id.ToTenantId());
        }

        var successfulServerTaskIds = queryExecutor.AsUserWithAllPermissions()
            .Query<ServerTask>()
            .Where(t => t.State == ServerTaskState.Success)
            .Select(t => t.Id);
        var deploymentsForSuccessfulServerTaskQuery = deploymentsForThisChannelAndProjectAndEnvironmentQuery
            .Where(d => successfulServerTaskIds.Contains(d.TaskId))
            .OrderByDescending(d => d.Created);
        var deploymentsFromSuccessfulServerTaskIds = deploymentsForSuccessfulServerTaskQuery
            .Select(d => new SuccessfulDeployment
            {
                ReleaseId = d.ReleaseId,
                Created = d.Created
            })
            .ToList();

        SuccessfulDeployment? lastSuccessfulDeploymentToScope = null;
        if (deploymentsFromSuccessfulServerTaskIds.Any(d => d.ReleaseId == release.Id))
        {
            var foundFirstDeploymentOfThisRelease = false;
            deploymentsFromSuccessfulServerTaskIds.OrderBy(d => d.Created)
                .ToList()
                .ForEach(d =>
                {
                    foundFirstDeploymentOfThisRelease |= d.ReleaseId == release.Id;
                    if (!foundFirstDeploymentOfThisRelease) lastSuccessfulDeploymentToScope = d;
                });
        }
        else
        {
            lastSuccessfulDeploymentToScope = deploymentsFromSuccessfulServerTaskIds.FirstOrDefault();
        }

        var releaseForLastSuccessfulDeploymentToScope = lastSuccessfulDeploymentToScope == null ? null : queryExecutor.AsUserWithAllPermissions().Load<Release, ReleaseId>(lastSuccessfulDeploymentToScope.ReleaseId);
        var versionFromMostRecentSuccessfulRelease = releaseForLastSuccessfulDeploymentToScope == null ? null : OctopusVersionParser.Parse(releaseForLastSuccessfulDeploymentToScope.Version);
        var releaseVersionForThisDeployment = OctopusVersionParser.Parse(release.Version);
        var releasesForChannel = discreteChannelRelease
            ? releasesForProject.Where(r => r.ChannelId == release.ChannelId)
            : releasesForProject;
        return FilterReleasesForReleaseChanges(
            releasesForChannel.ToList(),
            releaseVersionForThisDeployment,
            versionFromMostRecentSuccessfulRelease
        );
    }

    internal static List<Release> FilterReleasesForReleaseChanges(List<Release> releasesForChannel, IVersion releaseVersionForThisDeployment, IVersion? versionFromMostRecentSuccessfulRelease) => releasesForChannel
        .Where(r =>
        {
            var releaseVersion = OctopusVersionParser.Parse(r.Version);
            var releaseVersionDeployedInThisDeployment = releaseVersion.Equals(releaseVersionForThisDeployment);
            if (releaseVersionDeployedInThisDeployment)
            {
                return true;
            }

            if (releaseVersion.IsPrerelease)
            {
                /*
                 * Don't include these release changes because their release version, which is within the Octopus.Version
                 * range, should always have been included by the following logic, regardless of whether its major, minor,
                 * or patch parts match the releases in Octopus.Version.
                 * Example: releaseVersion v2022.2ReleaseCandidate-25296 vs range Octopus.Version variable v2022.2.(25296..25534)
                 */
                return releaseVersionDeployedInThisDeployment;
            }

            // need to handle channel rules that result in non-sequential deployments
            // for instance, 2023.4 may have been deployed before 2023.3.1234
            var isVersionFromMostRecentSuccessfulReleaseEstablished = versionFromMostRecentSuccessfulRelease != null;
            var isIncludedSinceMostRecentRelease = releaseVersion.CompareTo(versionFromMostRecentSuccessfulRelease) <= 0;
            if (isVersionFromMostRecentSuccessfulReleaseEstablished && isIncludedSinceMostRecentRelease)
            {
                return false;
            }

            return releaseVersion.CompareTo(releaseVersionForThisDeployment) <= 0;
        })
        .OrderBy(r => OctopusVersionParser.Parse(r.Version))
        .ToList();

    public void CollectReleaseChanges(VariableCollection variables, IList<ReleaseChanges> releaseChanges)
    {
        var releaseResources = releaseChanges.Select(r => r.ToReleaseChangesResource()).ToList();

        var changes = JsonConvert.SerializeObject(releaseResources);

        var workItems = releaseResources.SelectMany(pm => pm.WorkItems).OrderBy(wi => wi).Distinct().ToArray();
        variables.Add(SpecialVariables.Deployment.WorkItems, JsonConvert.SerializeObject(workItems), false);

        var packageMetadatas = releaseResources.SelectMany(pm => pm.BuildInformation).Distinct().ToArray();
        variables.Add(SpecialVariables.Deployment.PackageBuildInformation, JsonConvert.SerializeObject(packageMetadatas), false);

        variables.Add(SpecialVariables.Deployment.PackageBuildMetadata, $"#{{{SpecialVariables.Deployment.PackageBuildInformation}}}", false);

        variables.Add(SpecialVariables.Deployment.Changes, changes, false);
    }

    public string ExpandDeploymentChangesTemplate(
        Project project,
        string template,
        DeploymentEnvironmentId environmentId,
        TenantId? tenantId,
        IDictionary<string, string> availableTargetIdsAndNames,
        VariableCollection variables,
        Channel channel)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            template = @"#{each release in Octopus.Deployment.Changes}
**Release #{release.Version}**

#{release.ReleaseNotes}
#{each workItem in release.WorkItems}
- [#{workItem.Id}](#{workItem.LinkUrl}) - #{workItem.Description}
#{/each}
#{/each}";
        }

        var scope = new ScopeSpecificationBuilder()
            .Set(ScopeField.Environment, environmentId.Value)
            .Set(ScopeField.Project, project.Id)
            .Set(ScopeField.ProcessOwner, project.Id)
            .Set(ScopeField.Channel, channel.Id)
            .Set(ScopeField.IsRunbookRun, new ScopeValue(false.ToString()))
            .Set(ScopeField.InPreview, new ScopeValue(true.ToString()))
            .SetUser();

        if (tenantId != null)
        {
            scope = scope.Set(ScopeField.Tenant, tenantId.Value);
        }

        var variablesForMarkdown = new VariableCollection(variables.Where(v => !v.IsSensitive)).ToDictionary(new ScopeScenario(scope), tagTesterFactory);

        AddTargets(variablesForMarkdown, availableTargetIdsAndNames);

        var evaluatedValue = variablesForMarkdown.Evaluate(template, out _);
        variables.AddOrReplace(new VariableDeclaration(SpecialVariables.Deployment.ChangesMarkdown, new PropertyValue(evaluatedValue, false)));
        return evaluatedValue ?? string.Empty;
    }

    void AddTargets(VariableDictionary variables, IDictionary<string, string> targetNames)
    {
        foreach (var (k, v) in targetNames)
        {
            variables.Add($"Octopus.Deployment.Targets[{k}].Id", k);
            variables.Add($"Octopus.Deployment.Targets[{k}].Name", v);
        }
    }

    static readonly OctopusVersionParser OctopusVersionParser = new();

    class SuccessfulDeployment
    {
        public ReleaseId ReleaseId { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
