/*
 * Returns the sensitive variables stored for a project template, keyed by the template slug alone.
 * After the toggle and license checks, it derives the variable set id from the slug and loads the
 * set if one exists. Otherwise it builds an empty placeholder, so the response always carries a
 * resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class GetProjectTemplateSensitiveVariableSetRequestHandler : IHandleRequest<GetProjectTemplateSensitiveVariableSetRequest, GetProjectTemplateSensitiveVariableSetResponse>
    {
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetProjectTemplateSensitiveVariableSetRequestHandler(ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle, IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore, ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<GetProjectTemplateSensitiveVariableSetResponse> Handle(GetProjectTemplateSensitiveVariableSetRequest request, CancellationToken cancellationToken)
        {
            // A disabled toggle is reported as not-found, and neither the license check nor the
            // lookup runs.
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // Unlike the parameter set lookup, no Git ref is involved, so the same set is read
            // whichever branch or tag the template is viewed at.
            var variableSetId = ProjectTemplateVariableSetDatabaseId.DeriveFromProjectTemplateSlug(request.TemplateSlug);
            var variableSet = await variableSetDocumentStore.GetOrNullAsync(variableSetId, cancellationToken);
            
            // A template with nothing stored yet gets an in-memory set built from the same slug
            // and derived id; nothing here saves it, so each such request builds it again.
            variableSet ??= new ProjectTemplateVariableSet(request.TemplateSlug, variableSetId, null, 0);

            return new GetProjectTemplateSensitiveVariableSetResponse(variableSet.ToProjectTemplateVariablesResource());
        }
    }
}
