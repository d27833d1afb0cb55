/*
 * Serves a templated project's parameter definitions and saved values through two request types:
 * one for projects stored in the database and one for projects stored in Git. Each Handle checks
 * the feature toggle and licence, loads the project, and runs the route check named for its
 * storage kind. It then builds the identifier for the stored values: from the project id alone on
 * the database route, or from the project id plus a resolved Git ref on the Git route. Both routes
 * finish in HandleInternal, which loads parameters from the template snapshot and pairs them with
 * the values document, if one exists.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects
{
    public class GetTemplatedProjectParametersRequestHandler :
        IHandleRequest<GetTemplatedProjectParametersInDatabaseRequest,
            GetTemplatedProjectParametersInDatabaseResponse>,
        IHandleRequest<GetTemplatedProjectParametersInGitRequest,
            GetTemplatedProjectParametersInGitResponse>
    {
        readonly IGitRefResolver gitRefResolver;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetTemplatedProjectParametersRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore,
            IGitRefResolver gitRefResolver,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.gitRefResolver = gitRefResolver;
            this.projectDocumentStore = projectDocumentStore;
            this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        /// <summary>
        /// On the database route the values identifier is derived from the project id through
        /// GetIdStringForOwner, with no Git ref involved.
        /// </summary>
        public async Task<GetTemplatedProjectParametersInDatabaseResponse> Handle(
            GetTemplatedProjectParametersInDatabaseRequest request, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();
            
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            if (project == null)
            {
                throw new EntityNotFoundException($"Project with ID {request.ProjectId} not found");
            }
            
            // This runs before any values lookup, so a project that fails the check never reaches
            // HandleInternal.
            project.ThrowNonVersionControlledRouteErrorIfInGit();
            
            var templateValuesIdentifier = new TemplatedProjectValuesDatabaseId(
                TemplatedProjectValues.GetIdStringForOwner(request.ProjectId));

            var (parameterResources, parameterValues) = await HandleInternal(project, templateValuesIdentifier, cancellationToken);

            return new GetTemplatedProjectParametersInDatabaseResponse(parameterResources, parameterValues);
        }

        public async Task<GetTemplatedProjectParametersInGitResponse> Handle(
            GetTemplatedProjectParametersInGitRequest request, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();
            
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            if (project == null)
            {
                throw new EntityNotFoundException($"Project with ID {request.ProjectId} not found");
            }
            
            // This is the mirror of the database route's check and also runs before the ref is
            // resolved.
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The requested ref is resolved against this project before it becomes part of the
            // values key, so the stored values are looked up per project and per resolved ref.
            var gitRef =
                await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            var templateValuesIdentifier = new TemplatedProjectValuesGitId(request.ProjectId, gitRef);

            var (parameterResources, parameterValues) = await HandleInternal(project, templateValuesIdentifier, cancellationToken);

            return new GetTemplatedProjectParametersInGitResponse(parameterResources, parameterValues);
        }
        
        private async Task<(System.Collections.Generic.IList<ProjectTemplateParameterResource>, System.Collections.Generic.Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource>)>
            HandleInternal(Project project, TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier, CancellationToken cancellationToken)
        {
            // Both the slug and the upgrade constraint are required because the snapshot loader
            // takes them together with the project's space. Missing either raises a plain
            // Exception rather than a not-found error.
            if (project.ProjectTemplateDetails?.Slug is null || project.ProjectTemplateDetails?.UpgradeConstraint is null)
            {
                throw new Exception($"Project {project.Id} is not based on a project template.");
            }

            var parameters = await projectTemplateSnapshotLoader.LoadParameters(
                project.ProjectTemplateDetails.Slug, project.ProjectTemplateDetails.UpgradeConstraint,
                project.SpaceId, cancellationToken);

            // Each loaded parameter is wrapped one-to-one, so the resource list keeps the loader's
            // order and count.
            var parameterResources = parameters.Select(p => new ProjectTemplateParameterResource(p)).ToList();

            // Values are optional, and a project with no saved values document yields null here.
            var parameterValuesModel = await templatedProjectValuesDocumentStore.GetOrNullAsync(templatedProjectValuesIdentifier, cancellationToken);

            var parameterValues = parameterValuesModel?.ToTemplatedProjectParameterValuesResource();

            // A null document or null ParameterValues collapses to a new empty dictionary, so
            // callers always get the definitions plus a dictionary that may be empty.
            return (parameterResources, parameterValues?.ParameterValues ?? new());
        }
    }
}
