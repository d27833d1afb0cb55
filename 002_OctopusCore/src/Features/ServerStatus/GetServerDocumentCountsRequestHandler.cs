/*
 * Answers a request for system-wide document counts by asking one injected counter per document
 * type and grouping the results into four sections: global, infrastructure, project and library.
 * Each counter is called once, synchronously, while the response object is built, so the handler
 * does no I/O of its own beyond those calls. The request carries nothing the handler reads, and no
 * result is cached, so every call recounts everything. Adding a new count takes four matching
 * edits: a field, a constructor parameter, an assignment and an entry in the response initializer.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerStatus
{
    public class GetServerDocumentCountsRequestHandler : IHandleRequest<GetServerDocumentCountsRequest, GetServerDocumentCountsResponse>
    {
        /// <summary>
        /// Each counter is keyed by a document type and that document's id type, and the container
        /// must supply exactly these type arguments or construction fails.
        /// </summary>
        private readonly ICountDocuments<Space, string> spaceCounter;
        private readonly ICountDocuments<Team, string> teamCounter;
        /// <summary>
        /// Users are keyed by UserId rather than string, so this counter is a distinct registration
        /// from the string-keyed ones.
        /// </summary>
        private readonly ICountDocuments<User, CalvaDor.MessageContracts.Features.Users.UserId> userCounter;
        private readonly ICountDocuments<StaticDeploymentEnvironment, string> environmentCounter;
        private readonly ICountDocuments<Tenant, string> tenantCounter;
        private readonly ICountDocuments<DeploymentTarget, string> deploymentTargetCounter;
        private readonly ICountDocuments<Worker, string> workerCounter;
        private readonly ICountDocuments<WorkerPool, string> workerPoolCounter;
        private readonly ICountDocuments<Project, string> projectCounter;
        /// <summary>
        /// Deployments and releases use their own typed ids from the message contracts library
        /// rather than plain strings.
        /// </summary>
        private readonly ICountDocuments<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentCounter;
        private readonly ICountDocuments<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseCounter;
        /// <summary>
        /// Runbooks and variable sets are keyed by identifier types from the model rather than
        /// strings.
        /// </summary>
        private readonly ICountDocuments<Runbook, RunbookIdentifier> runbookCounter;
        private readonly ICountDocuments<RunbookRun, string> runbookRunCounter;
        private readonly ICountDocuments<Certificate, string> certificateCounter;
        /// <summary>
        /// Packages are counted as IndexedPackage documents, so the Packages figure reflects
        /// indexed package entries.
        /// </summary>
        private readonly ICountDocuments<IndexedPackage, string> packageCounter;
        private readonly ICountDocuments<VariableSet, VariableSetIdentifier> variableSetCounter;

        /// <summary>
        /// All sixteen counters are required; none has a default, and the handler cannot be built
        /// without every one.
        /// </summary>
        public GetServerDocumentCountsRequestHandler(
            ICountDocuments<Space, string> spaceCounter,
            ICountDocuments<Team, string> teamCounter,
            ICountDocuments<User, CalvaDor.MessageContracts.Features.Users.UserId> userCounter,
            ICountDocuments<StaticDeploymentEnvironment, string> environmentCounter,
            ICountDocuments<Tenant, string> tenantCounter,
            ICountDocuments<DeploymentTarget, string> deploymentTargetCounter,
            ICountDocuments<Worker, string> workerCounter,
            ICountDocuments<WorkerPool, string> workerPoolCounter,
            ICountDocuments<Project, string> projectCounter,
            ICountDocuments<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentCounter,
            ICountDocuments<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseCounter,
            ICountDocuments<Runbook, RunbookIdentifier> runbookCounter,
            ICountDocuments<RunbookRun, string> runbookRunCounter,
            ICountDocuments<Certificate, string> certificateCounter,
            ICountDocuments<IndexedPackage, string> packageCounter,
            ICountDocuments<VariableSet, VariableSetIdentifier> variableSetCounter)
        {
            this.spaceCounter = spaceCounter;
            this.teamCounter = teamCounter;
            this.userCounter = userCounter;
            this.environmentCounter = environmentCounter;
            this.tenantCounter = tenantCounter;
            this.deploymentTargetCounter = deploymentTargetCounter;
            this.workerCounter = workerCounter;
            this.workerPoolCounter = workerPoolCounter;
            this.projectCounter = projectCounter;
            this.deploymentCounter = deploymentCounter;
            this.releaseCounter = releaseCounter;
            this.runbookCounter = runbookCounter;
            this.runbookRunCounter = runbookRunCounter;
            this.certificateCounter = certificateCounter;
            this.packageCounter = packageCounter;
            this.variableSetCounter = variableSetCounter;
        }

        /// <summary>
        /// The request argument is ignored; the result depends only on the counters' current
        /// values.
        /// </summary>
        public async Task<GetServerDocumentCountsResponse> Handle(GetServerDocumentCountsRequest request, CancellationToken cancellationToken)
        {
            // Awaiting a completed task only lets the method be declared async; all the counting
            // below runs synchronously on the calling thread.
            await Task.CompletedTask;
            // Counts are taken in initializer order, one after another, so figures in different
            // sections may reflect slightly different moments. Environments here counts
            // StaticDeploymentEnvironment documents.
            return new GetServerDocumentCountsResponse(
                new ServerDocumentCounts
                {
                    Global = new GlobalDocumentCounts
                    {
                        Spaces = spaceCounter.SystemWideCount(),
                        Teams = teamCounter.SystemWideCount(),
                        Users = userCounter.SystemWideCount()
                    },
                    Infrastructure = new InfrastructureDocumentCounts
                    {
                        Environments = environmentCounter.SystemWideCount(),
                        Tenants = tenantCounter.SystemWideCount(),
                        DeploymentTargets = deploymentTargetCounter.SystemWideCount(),
                        Workers = workerCounter.SystemWideCount(),
                        WorkerPools = workerPoolCounter.SystemWideCount()
                    },
                    Project = new ProjectDocumentCounts
                    {
                        Projects = projectCounter.SystemWideCount(),
                        Deployments = deploymentCounter.SystemWideCount(),
                        Releases = releaseCounter.SystemWideCount(),
                        Runbooks = runbookCounter.SystemWideCount(),
                        RunbookRuns = runbookRunCounter.SystemWideCount()
                    },
                    Library = new LibraryDocumentCounts
                    {
                        Certificates = certificateCounter.SystemWideCount(),
                        Packages = packageCounter.SystemWideCount(),
                        VariableSets = variableSetCounter.SystemWideCount()
                    }
                });
        }
    }
}
