/*
 * Produces a read-only preview of a project's variables for the scope given in the request, along
 * with the scope values the project can use. Handle first asks the evaluation service for a
 * context, then selects the variables for that scope and masks sensitive values. It resolves their
 * values by name and pairs the result with the project's scope values. Those scope values are
 * flattened into field-tagged definitions and then split back into one list per field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features;
using CalvaDor.Web.Handlers.Variables;
using Octopus.Shared.Security.Masking;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Web.Handlers
{
    public class GetVariableSetPreviewRequestHandler : IHandleRequest<GetVariableSetPreviewRequest, GetVariableSetPreviewResponse>
    {
        readonly VariableEvaluationService variableEvaluationService;
        readonly IVariableScopesProvider variableScopesProvider;
        readonly TagTesterFactory tagTesterFactory;
        readonly Octopus.Core.Features.Tags.ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IOctopusQueryExecutor queryExecutor;

        public GetVariableSetPreviewRequestHandler(VariableEvaluationService variableEvaluationService,
            IVariableScopesProvider variableScopesProvider,
            TagTesterFactory tagTesterFactory,
            Octopus.Core.Features.Tags.ICanonicalTagNameMapper canonicalTagNameMapper,
            IOctopusQueryExecutor queryExecutor)
        {
            this.variableEvaluationService = variableEvaluationService;
            this.variableScopesProvider = variableScopesProvider;
            this.tagTesterFactory = tagTesterFactory;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.queryExecutor = queryExecutor;
        }

        public async Task<GetVariableSetPreviewResponse> Handle(GetVariableSetPreviewRequest request, CancellationToken cancellationToken)
        {
            // The context supplies the candidate variables, the scope built from the request's
            // project, git ref, runbook, environment, channel, tenant, machine, action and role,
            // and the project reference used later for scope values.
            var evaluationContext = await variableEvaluationService.BuildVariableEvaluationContext(
                request.Project,
                request.GitRef,
                request.Runbook,
                request.Environment,
                request.Channel,
                request.Tenant,
                request.Machine,
                request.Action,
                request.Role,
                cancellationToken);

            // The object initializer runs in order, so the variables are evaluated before the
            // scope values are awaited.
            var variableSetResource = new VariableSetResource
            {
                Variables = EvaluateVariablesInScope(evaluationContext.AllPossibleVariables, evaluationContext.Scope),
                ScopeValues = await GetScopeValuesForProjectVariables(evaluationContext.ProjectReference, cancellationToken)
            };

            return new GetVariableSetPreviewResponse(variableSetResource);
        }

        List<VariableResource> EvaluateVariablesInScope(VariableCollection allPossibleVariablesForPreview, ScopeScenario scope)
        {
            // The filtered set is narrowed to the given scope, and each entry below is taken from
            // it.
            var filteredVariables = allPossibleVariablesForPreview.Select(scope, tagTesterFactory);
            // Each variable is replaced by a duplicate whose value is the mask when its type is
            // Sensitive, so the value behind a sensitive variable is not placed in the response.
            foreach (var variable in filteredVariables)
            {
                filteredVariables.AddOrReplace(variable.Duplicate(v => v.SetValue(v.Type == VariableType.Sensitive ? SensitiveDataMask<object>.Mask : v.Value)));
            }
            // The name-to-value dictionary is built only after masking, so it never sees the
            // unmasked sensitive values held in the filtered set.
            var allVariables = filteredVariables.ToDictionary(scope, tagTesterFactory);

            return filteredVariables
                .Select(variable =>
                {
                    // The lookup by name sits inside the try, so any failure, including a name
                    // missing from the dictionary, is reported with the variable's name.
                    try
                    {
                        return new VariableResource
                        {
                            Id = variable.Id,
                            IsEditable = false, // Because this is the preview it is not editable
                            Name = variable.Name,
                            IsSensitive = variable.IsSensitive,
                            Value = allVariables[variable.Name],
                            Scope = variable.Scope,
                            Type = variable.Type,
                            Description = variable.Description,
                            Prompt = variable.Prompt
                        };
                    }
                    catch (Exception e)
                    {
                        // The original exception is kept as the inner exception, and its message
                        // is appended after the variable name.
                        throw new Exception(
                            $"Error evaluating variable '{variable.Name}'. Evaluation failed with: {e.Message}", e);
                    }
                })
                .ToList();
        }

        async Task<VariableScopeValues> GetScopeValuesForProjectVariables(Core.Model.Projects.ProjectReference projectReference, CancellationToken cancellationToken)
        {
            // Loads the actions, environments, machines, roles, channels, tenant tags and
            // processes available to the project, through the handler's query executor.
            var projectScopeValues = await variableScopesProvider.GetProjectScopeValues(projectReference, queryExecutor, cancellationToken);

            var variableScopeDefinitions = new[]
                {
                    ToScopeValueDefinitions(ScopeField.Action, projectScopeValues.Actions),
                    ToScopeValueDefinitions(ScopeField.Environment, projectScopeValues.Environments),
                    ToScopeValueDefinitions(ScopeField.Machine, projectScopeValues.Machines),
                    ToScopeValueDefinitions(ScopeField.Role, projectScopeValues.Roles),
                    ToScopeValueDefinitions(ScopeField.Channel, projectScopeValues.Channels),
                    // Currently feature switches use tag names not canonical names, this will change in the future, but for now we will map back to the tag name
                    ToScopeValueDefinitions(ScopeField.Tenant, projectScopeValues.TenantTags.Select(x => new ReferenceDataItem(canonicalTagNameMapper.GetTagIdFromCanonicalTagName(x.Id), x.Name))),
                    ToScopeValueDefinitions(ScopeField.Process, projectScopeValues.Processes)
                }.SelectMany(c =>
                    // Cannot use IEnumerable down the stack as the scope definitions get evaluated multiple times when loaded in the UI
                    // Might be able to change if we move forward with the hardcoded scope definitions.
                    c.ToList()
                ).ToList();

            // Each list keeps only the definitions tagged with its own field. Processes use a
            // separate conversion, which also assigns each one a process type.
            var projectScopeValuesAsDefinitions = new VariableScopeValues
            {
                Actions = FromScopeValueDefinitions(ScopeField.Action, variableScopeDefinitions),
                Environments = FromScopeValueDefinitions(ScopeField.Environment, variableScopeDefinitions),
                Machines = FromScopeValueDefinitions(ScopeField.Machine, variableScopeDefinitions),
                Roles = FromScopeValueDefinitions(ScopeField.Role, variableScopeDefinitions),
                Channels = FromScopeValueDefinitions(ScopeField.Channel, variableScopeDefinitions),
                TenantTags = FromScopeValueDefinitions(ScopeField.Tenant, variableScopeDefinitions),
                Processes = FromProcessScopeValueDefinitions(variableScopeDefinitions)
            };

            return projectScopeValuesAsDefinitions;
        }

        internal static IEnumerable<ScopeValueDefinition> ToScopeValueDefinitions(ScopeField field, IEnumerable<ReferenceDataItem> items)
        {
            // The result is lazy and gives one definition per item, carrying the field with the
            // item's id and name unchanged.
            return items.Select(i => new ScopeValueDefinition(field, i.Id, i.Name));
        }

        /// <summary>
        /// The definitions are filtered by field in their original order and materialized into a
        /// list. A field with no definitions yields an empty list, not null.
        /// </summary>
        internal static List<ReferenceDataItem> FromScopeValueDefinitions(ScopeField field, IEnumerable<ScopeValueDefinition> definitions) =>
            definitions
                .Where(v => v.Field == field)
                .Select(v => new ReferenceDataItem(v.Id, v.Name))
                .ToList();

        /// <summary>
        /// The process type depends only on the name: a name equal to "Deployment Process" under
        /// ordinal, case-sensitive comparison maps to Deployment. Any other name, such as "Nightly
        /// cleanup" or "deployment process", maps to Runbook.
        /// </summary>
        internal static List<ProcessReferenceDataItem> FromProcessScopeValueDefinitions(IEnumerable<ScopeValueDefinition> definitions) =>
            definitions
                .Where(v => v.Field == ScopeField.Process)
                .Select(v => new ProcessReferenceDataItem(v.Id, v.Name, v.Name == "Deployment Process"? ProcessType.Deployment: ProcessType.Runbook))
                .ToList();
    }
}
