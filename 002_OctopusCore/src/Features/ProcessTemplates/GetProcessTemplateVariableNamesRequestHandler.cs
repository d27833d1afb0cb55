/*
 * Builds the list of variable names offered for a process template at a resolved Git ref. The list
 * combines the binding special variables with the names the template itself yields. Names starting
 * "Octopus.Action[" are dropped, and duplicates that differ only in case are merged, keeping the
 * first occurrence, so special-variable casing wins. Non-"Octopus." names come first, then
 * "Octopus." names, each group sorted alphabetically, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateVariableNamesRequestHandler : IHandleRequest<GetProcessTemplateVariableNamesRequest, List<string>>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        private readonly SpecialVariableCollector specialVariableCollector;
        private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public GetProcessTemplateVariableNamesRequestHandler(
            IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
            IGitRefResolver gitRefResolver,
            SpecialVariableCollector specialVariableCollector,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.specialVariableCollector = specialVariableCollector;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<List<string>> Handle(GetProcessTemplateVariableNamesRequest request, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
            // The template is read by its ref-and-slug identifier after the ref is resolved, so a
            // branch or tag name in the request maps to a concrete ref first.
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, request.Slug), cancellationToken);

            // The same special-variable list is passed into the template's name extraction and
            // also included in the output.
            var specialVariableNamesForBinding = specialVariableCollector.GetSpecialVariablesForBinding();
            var processTemplateVariables = processTemplate.GetVariableNames(specialVariableNamesForBinding).ToList();

            return specialVariableNamesForBinding
                .Concat(processTemplateVariables)
                .Where(v => !v.StartsWith("Octopus.Action["))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n.StartsWith("Octopus.") ? 100 : 0)
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
