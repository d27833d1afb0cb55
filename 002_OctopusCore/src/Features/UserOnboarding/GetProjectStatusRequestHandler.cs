/*
 * Builds an onboarding status for one project by collecting a set of yes/no facts and one list
 * from several read-only stores and the mediator, then returns them together as a
 * GetProjectStatusResponse. Handle loads the project, checks for successful "Deploy" tasks, and
 * loads the deployment process either from a project template snapshot or from the process store.
 * When a process exists, it gathers the target roles of enabled actions, tests create permission
 * with a hypothetical SSH target, lists the roles that no target carries, and scans project
 * variables for cloud discovery names. Last, it checks the targets for the "KubernetesTentacle"
 * type and checks whether any Argo CD gateway exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.SampleProjects.MessageContracts;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.SampleProjects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Features.UserOnboarding
{
    /// <summary>
    /// Holds only dependencies assigned in the constructor, so nothing carries over from one Handle
    /// call to the next.
    /// </summary>
    public class GetProjectStatusRequestHandler : IHandleRequest<GetProjectStatusRequest, GetProjectStatusResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<SampleProject, SampleProjectId> sampleProjectDocumentStore;
        readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayDocumentStore;
        /// <summary>
        /// Passed to GetTargetRoles when roles are resolved from the deployment process.
        /// </summary>
        readonly Tags.TagTesterFactory tagTesterFactory;
        readonly IMediator mediator;
        readonly IAccessChecker<DeploymentTarget> deploymentTargetAccessChecker;
        readonly IAccessChecker<VariableSet> variableSetAccessChecker;
        readonly ProjectTemplates.IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public GetProjectStatusRequestHandler(
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<SampleProject, SampleProjectId> sampleProjectDocumentStore,
            IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayDocumentStore,
            Tags.TagTesterFactory tagTesterFactory,
            IMediator mediator,
            IAccessChecker<DeploymentTarget> deploymentTargetAccessChecker,
            IAccessChecker<VariableSet> variableSetAccessChecker,
            ProjectTemplates.IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.projectStore = projectStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.sampleProjectDocumentStore = sampleProjectDocumentStore;
            this.argoCDGatewayDocumentStore = argoCDGatewayDocumentStore;
            this.tagTesterFactory = tagTesterFactory;
            this.mediator = mediator;
            this.deploymentTargetAccessChecker = deploymentTargetAccessChecker;
            this.variableSetAccessChecker = variableSetAccessChecker;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        public async Task<GetProjectStatusResponse> Handle(GetProjectStatusRequest request, CancellationToken cancellationToken)
        {
            // ProjectName is turned into a string and matched against either the project id or its
            // slug.
            var project = await projectStore.ByIdOrSlug(request.ProjectName.ToString(), cancellationToken);
            // Sample project ids in the space, used below to leave sample projects out of the
            // space-wide deploy check.
            var sampleProjectIdsInSpace = await sampleProjectDocumentStore.Query().Select(proj => proj.ProjectId).ToListAsync(cancellationToken);
            // True if any successful task named "Deploy" belongs to a project that is not a sample
            // project. Tasks with no project id are excluded. For example, if the only successful
            // deploys are of a sample project, this is false.
            var deployHasBeenCreated = await serverTaskDocumentStore.Query()
                                                              .Where(task => task.ProjectId != null && !sampleProjectIdsInSpace.Contains(task.ProjectId))
                                                              .Where(task => task.State == ServerTaskState.Success)
                                                              .Where(task => task.Name == "Deploy")
                                                              .AnyAsync(cancellationToken);
            
            // This query looks only at tasks of the requested project itself and applies no
            // sample-project filter, whatever the variable name says.
            var deployOfSampleProjectHasBeenCreated = await serverTaskDocumentStore.Query()
                                                                   .Where(task => task.ProjectId == project.Id.ToProjectId())
                                                                   .Where(task => task.State == ServerTaskState.Success)
                                                                   .Where(task => task.Name == "Deploy")
                                                                   .AnyAsync(cancellationToken);
            
            var projectPath = project.ToProjectPath();
            // The reference supplies the template slug, the template version constraint and the
            // deployment process id used just below.
            var projectReference = ProjectReference.FromProjectPath(project, projectPath); 
            
            // The template snapshot is used only when both the slug and the version constraint are
            // set; otherwise the stored process is read by id. Either branch may yield null, which
            // the later code allows for.
            var deploymentProcess = projectReference.ProjectTemplateSlug != null && projectReference.ProjectTemplateVersionUpgradeConstraint != null
                ? await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken)
                : await deploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);

            // When the process is null, the count is a null int, and null > 0 evaluates to false,
            // so hasSteps becomes false instead of throwing.
            var hasSteps = deploymentProcess?.GetOrderedProcessElements().Count > 0;
            
            // This runs a synchronous Any through the AsSystemRunner view of the store, unlike the
            // async queries around it.
            var hasRunbookBeenCreated = runbookDocumentStore.AsSystemRunner()
                                                            .Query()
                                                            .Any(x => x.ProjectId == project.Id.ToProjectId());
            
            // True if the store holds at least one environment of any kind.
            var hasEnvironmentBeenCreated = await deploymentEnvironmentDocumentStore.Query().AnyAsync(cancellationToken);
            
            // These defaults are returned unchanged when there is no deployment process: false, an
            // empty list and false.
            var hasCreatableVirtualKubernetesMachine = false;
            var targetRolesWithoutTargets = new List<string>();
            var isCloudDiscoveryEnabled = false;
            if (deploymentProcess != null)
            {
                // Octostache expressions are dropped because they are expressions, not literal
                // role names that a target's Roles could contain.
                var deploymentProcessTargetRoles = GetTargetRolesFromSteps(deploymentProcess)
                                               .Where(t => !Octopus.Core.Extensions.StringExtensionMethods.IsAnOctostacheExpression(t))
                                               .ToList();

                // Despite the name, this is true exactly when at least one literal target role
                // remains after the filter.
                hasCreatableVirtualKubernetesMachine = deploymentProcessTargetRoles.Any();
                // Check permissions for creating non-K8s targets
                // Create a new dummy machine that is not k8s to test permissions
                var hypotheticalDeploymentTargetThatsNotKubernetes = new DeploymentTarget(
                    request.SpaceId,
                    MachineIdExtensionMethods.ToMachineId("Machines-0"),
                    "Dummy",
                    "dummy",
                    new SshEndpoint());
                // Permission is tested on a made-up SSH target, so the answer reflects creating a
                // non-Kubernetes target in the requested space.
                var hasPermissionToCreateDeploymentTarget = deploymentTargetAccessChecker.CanCreate(hypotheticalDeploymentTargetThatsNotKubernetes).IsAllowed;

                // Role lookups run only when the caller may create targets and roles exist;
                // otherwise the list stays empty.
                if (hasPermissionToCreateDeploymentTarget && hasCreatableVirtualKubernetesMachine)
                {
                    targetRolesWithoutTargets = await GetTargetRolesWithoutTargets(deploymentProcessTargetRoles, cancellationToken);
                }

                // This runs whenever a process exists and does not depend on the permission check
                // above.
                isCloudDiscoveryEnabled = await IsCloudTargetDiscoveryEnabled(request.SpaceId, project.Id.ToProjectId(), request.GitRef, cancellationToken);
            }

            // Every target is loaded into memory through the AsUserWithAllPermissions view and
            // then filtered locally.
            var targets = await deploymentTargetDocumentStore.AsUserWithAllPermissions().Query().ToListAsync(cancellationToken);
            // A target is matched by the string id of its endpoint's target type.
            var hasKubernetesTarget = targets.Any(target =>
                target.Endpoint.DeploymentTargetType.Id == "KubernetesTentacle");
            // This only records whether at least one gateway exists; no gateway data is returned.
            var argoCDGateway = await argoCDGatewayDocumentStore.AsUserWithAllPermissions().Query().AnyAsync(cancellationToken);
            // The arguments are positional and must follow the response constructor's order. The
            // Git-persistence flag comes from the type of the project's PersistenceSettings.
            return new GetProjectStatusResponse(
                deployOfSampleProjectHasBeenCreated,
                hasSteps,
                hasRunbookBeenCreated,
                deployHasBeenCreated,
                hasEnvironmentBeenCreated,
                hasCreatableVirtualKubernetesMachine,
                isCloudDiscoveryEnabled,
                project.PersistenceSettings is GitPersistenceSettings,
                targetRolesWithoutTargets,
                hasKubernetesTarget,
                argoCDGateway
            );
        }

        /// <summary>
        /// Roles are resolved for each enabled action using an empty variable collection, so no
        /// project variables feed into role resolution.
        /// </summary>
        ReferenceCollection GetTargetRolesFromSteps(DeploymentProcess deploymentProcess)
        {
            return deploymentProcess
                   .GetAllResolvedEnabledActions()
                   .SelectMany(action => deploymentProcess.GetTargetRoles(action.Id, ReadOnlyVariableCollection.Empty, tagTesterFactory))
                   .ToReferenceCollection();
        }
        
        /// <summary>
        /// Issues one store query per role, one after another, and keeps the input order. For
        /// example, roles ["web", "db"] with targets carrying only "web" give ["db"]. A role
        /// repeated in the input is added once per occurrence.
        /// </summary>
        async Task<List<string>> GetTargetRolesWithoutTargets(IEnumerable<string> targetRoles, CancellationToken cancellationToken)
        {
            var reformattedResults = new List<string>();
            
            foreach (var targetRole in targetRoles)
            {
                // This uses the store's default Query view, not the AsUserWithAllPermissions view
                // used for the Kubernetes check.
                var anyMatched = await deploymentTargetDocumentStore.Query().AnyAsync(target => target.Roles.Contains(targetRole), cancellationToken);
                if(!anyMatched)
                {
                    reformattedResults.Add(targetRole);
                }
            }

            return reformattedResults;
        }
        
        /// <summary>
        /// Returns false early when the caller cannot view the project's variables, so no variable
        /// request is sent in that case.
        /// </summary>
        async Task<bool> IsCloudTargetDiscoveryEnabled(SpaceId spaceId, ProjectId projectId, GitUnknownRef? gitRef, CancellationToken cancellationToken)
        {
            // Check if user has permission to view project variables. If not, return false.
            if (!variableSetAccessChecker.CanView(ProjectVariables.CreateForDatabase(spaceId, projectId)).IsAllowed)
            {
                return false;
            }
            
            var variables = await GetProjectVariables(spaceId, projectId, gitRef, cancellationToken);

            // Names must match exactly; either of the two names is enough to return true.
            return variables.Any(variable => variable.Name is 
                "Octopus.Azure.Account" or 
                "Octopus.Aws.Regions");
        }

        /// <summary>
        /// A non-null Git ref reads the variable set stored in Git at that ref; a null ref reads
        /// the variable set from the database. Both branches return the inner Variables list of the
        /// mediator response.
        /// </summary>
        async Task<IList<VariableResource>> GetProjectVariables(SpaceId spaceId, ProjectId projectId, GitUnknownRef? gitRef, CancellationToken cancellationToken)
        {
            if (gitRef != null)
            {
                var response = await mediator.Request(
                    new GetProjectVariableSetInGitRequest(spaceId, projectId, gitRef),
                    cancellationToken);
                return response.Variables.Variables;
            }
            else
            {
                var response = await mediator.Request(
                    new GetProjectVariableSetInDatabaseRequest(spaceId, projectId),
                    cancellationToken);
                return response.Variables.Variables;
            }
        }
    }
}
