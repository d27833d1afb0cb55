/*
 * Returns the deployment process of a project that was created from a project template, after the
 * same feature toggle and licence checks used by the other template handlers. The project is read
 * from the database and must exist and carry template details. Its process is then loaded from the
 * template snapshot through a project reference and mapped to a resource tagged with the template
 * slug.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects
{
    public class GetTemplatedProjectDeploymentProcessRequestHandler :
        IHandleRequest<GetTemplatedProjectDeploymentProcessRequest, GetTemplatedProjectDeploymentProcessResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        readonly ICreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess templatedDeploymentProcessResourceCreator;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetTemplatedProjectDeploymentProcessRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            ICreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess templatedDeploymentProcessResourceCreator,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.templatedDeploymentProcessResourceCreator = templatedDeploymentProcessResourceCreator;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        /// <summary>
        /// A disabled toggle is reported as not found, before the licence check or any read
        /// happens.
        /// </summary>
        public async Task<GetTemplatedProjectDeploymentProcessResponse> Handle(GetTemplatedProjectDeploymentProcessRequest request, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            
            // A missing project and a project without template details fail differently: the first
            // throws EntityNotFoundException and the second throws a plain Exception.
            if (project == null)
            {
                throw new EntityNotFoundException($"Project with ID {request.ProjectId} not found");
            }
            
            if (project.ProjectTemplateDetails == null)
            {
                throw new Exception($"Project {request.ProjectId} is not based on a project template");
            }

            // The request supplies only the project id, so everything handed to the snapshot
            // loader is derived from the stored project and its path.
            var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());

            var deploymentProcess = await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken);
            
            // The slug comes from the stored template details, and the check above guarantees that
            // details object is non-null.
            return new GetTemplatedProjectDeploymentProcessResponse(templatedDeploymentProcessResourceCreator.Create(deploymentProcess, project.ProjectTemplateDetails.Slug));
        }
    }
}
