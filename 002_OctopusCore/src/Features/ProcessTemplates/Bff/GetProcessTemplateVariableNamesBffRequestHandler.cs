/*
 * Builds the sorted list of variable names offered for a process template. The request first
 * passes the Blueprints toggle and the license check. It then resolves the requested git ref
 * against the platform hub connection and loads the template at that ref. The special variables
 * are fetched once and used twice: to pick out the names the template references, and as part of
 * the merged result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class GetProcessTemplateVariableNamesBffRequestHandler : IHandleRequest<GetProcessTemplateVariableNamesBffRequest, GetProcessTemplateVariableNamesBffResponse>
    {
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
        readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly SpecialVariableCollector specialVariableCollector;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public GetProcessTemplateVariableNamesBffRequestHandler(
            BlueprintsFeatureToggle blueprintsFeatureToggle,
            IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
            IGitRefResolver gitRefResolver,
            SpecialVariableCollector specialVariableCollector,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.specialVariableCollector = specialVariableCollector;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<GetProcessTemplateVariableNamesBffResponse> Handle(GetProcessTemplateVariableNamesBffRequest request, CancellationToken cancellationToken)
        {
            // A disabled toggle surfaces as EntityNotFoundException, so callers see a not-found
            // error rather than a permission error.
            var isBlueprintsEnabled = await blueprintsFeatureToggle.IsEnabled(cancellationToken);
            if (!isBlueprintsEnabled)
                throw new EntityNotFoundException();
            processTemplatesLicenseChecker.CheckProcessTemplates();
            // The connection id always comes from this fixed string, so every request resolves its
            // git ref against the same connection, whatever the request holds.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, request.Slug), cancellationToken);

            // isBlueprintsEnabled is always true here, because a false value has already thrown
            // above.
            var specialVariables = specialVariableCollector.GetSpecialVariablesForBinding(isBlueprintsEnabled);
            var variablesReferencedInTemplate = processTemplate.GetVariableNames(specialVariables).ToList();
            // Trace with special ["Octopus.Release.Number", "myVar"] and template names ["MyVar",
            // "Octopus.Action[Step].Name", "Alpha"]. The filter drops the Octopus.Action[ entry.
            // The case-insensitive Distinct keeps the first spelling it meets, so the special
            // variable's "myVar" wins. Names starting with "Octopus." (case-sensitive) get key
            // 100, so they sort after the rest: Alpha, myVar, Octopus.Release.Number.
            var allVariables = specialVariables.Concat(variablesReferencedInTemplate)
                .Where(v => !v.StartsWith("Octopus.Action["))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n.StartsWith("Octopus.") ? 100 : 0)
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            return new GetProcessTemplateVariableNamesBffResponse(allVariables);
        }
    }
}
