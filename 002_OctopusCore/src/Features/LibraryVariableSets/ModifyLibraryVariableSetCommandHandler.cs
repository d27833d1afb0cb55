/*
 * Handles an edit to an existing library variable set. It validates the incoming template
 * parameters, loads the stored set, applies the new name, description and merged templates, checks
 * the version against concurrent edits, then validates and saves the set. Finally it deletes
 * tenant variables tied to templates that were dropped. A copy of the templates taken before
 * merging serves twice: the sensitivity converter compares it with the new parameters, and it
 * reveals which template ids disappeared. Template checks collect every problem and throw them
 * together, before any store access.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using ControlType = CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates.ControlType;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public class ModifyLibraryVariableSetCommandHandler : IHandleCommand<ModifyLibraryVariableSetCommand, ModifyLibraryVariableSetResponse>
    {
        private readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        private readonly TenantVariableSensitivityConverter tenantVariableSensitivityConverter;
        private readonly IDocumentStore<TenantVariable, string> tenantVariableStore;
        private readonly IValidator<LibraryVariableSet> libraryVariableSetValidator;

        public ModifyLibraryVariableSetCommandHandler(IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            TenantVariableSensitivityConverter tenantVariableSensitivityConverter,
            IDocumentStore<TenantVariable, string> tenantVariableStore,
            IValidator<LibraryVariableSet> libraryVariableSetValidator)
        {
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.tenantVariableSensitivityConverter = tenantVariableSensitivityConverter;
            this.tenantVariableStore = tenantVariableStore;
            this.libraryVariableSetValidator = libraryVariableSetValidator;
        }

        public async Task<ModifyLibraryVariableSetResponse> Handle(ModifyLibraryVariableSetCommand command, CancellationToken cancellationToken)
        {
            // Runs first, so malformed templates are rejected before the set is loaded or anything
            // changes.
            EnsureTemplateParametersAreValid(command.Templates);
            
            var librarySet = await libraryVariableSetDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            
            librarySet.ChangeName(command.Name);
            librarySet.ChangeDescription(command.Description);

            // Duplicates each parameter before the merge, so this list keeps the pre-edit state
            // even if the merge alters entries in librarySet.Templates.
            var originalActionTemplateParameters = librarySet.Templates.Select(a => a.Duplicate()).ToList();

            var newParameters = ActionTemplateParameterHelper.MapAndMergeParameters(librarySet.Templates, command.Templates);

            // Receives the pre-edit copies and the merged parameters so it can compare each
            // template's old and new definition.
            await tenantVariableSensitivityConverter.EnsureVariablesHaveTheCorrectSensitivity(originalActionTemplateParameters, newParameters, cancellationToken);

            librarySet.ChangeTemplates(newParameters);
            
            // Skipped when the command has no version; otherwise compares with the stored version
            // before it is incremented. For example, stored version 7 with command version 6
            // throws, while 7 and 7 passes.
            if (command.Version.HasValue && librarySet.Version != command.Version)
            {
                throw new DomainException(
                    "Changes to this variable set could not be saved, because another user has made changes to the variable set between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }
            
            librarySet.IncrementVersion();

            // Validates after the version bump and before Update, so an invalid set is never
            // written.
            var result = await libraryVariableSetValidator.ValidateAsync(librarySet, cancellationToken);
            if (!result.IsValid)
            {
                throw new DomainValidationException(result);
            }
            
            await libraryVariableSetDocumentStore.Update(librarySet, cancellationToken);

            // Compares by Id alone through the lambda comparer, so a template that was edited but
            // kept its id counts as kept. For example, originals A, B, C merged into A, C, D give
            // {B}.
            var removedTemplates = originalActionTemplateParameters
                .Except(newParameters, new LambdaComparer<ActionTemplateParameter>(
                    (x, y) => (x?.Id == y?.Id)))
                .Select(x => x.Id)
                .ToHashSet();

            if (removedTemplates.Any())
            {
                //remove any variables for this library set that are no longer part of the library set 
                var tenantVariables = await tenantVariableStore.Query()
                    .Where(t => removedTemplates.Contains(t.VariableTemplateId))
                    .ToListAsync(cancellationToken);

                // Removes matches one at a time, after the set itself has already been updated.
                foreach (var tv in tenantVariables)
                {
                    await tenantVariableStore.Remove(tv, cancellationToken);
                }
            }
            
            return new ModifyLibraryVariableSetResponse(librarySet.ToLibraryVariableSetResource());
        }

        /// <summary>
        /// Gathers every problem into one list instead of stopping at the first, then throws a
        /// single AggregateDomainException; parameterResources must not be null, because GroupBy
        /// enumerates it.
        /// </summary>
        void EnsureTemplateParametersAreValid(ActionTemplateParameterResource[] parameterResources)
        {
            var errors = new List<string>();

            // tenant variable validation messages will use the template names to refer to the template, so we need to be sure that those names are unique
            if (parameterResources
                .GroupBy(p => p.Name)
                .Where(g => g.Count() > 1)
                .Any())
            {
                errors.Add("Variable template names must be unique");
            }

            foreach (var template in parameterResources)
            {
                var displaySettings = template.DisplaySettings;

                // Only templates whose display settings mark them as a Select control get option
                // checks; other control types pass through.
                if (displaySettings.TryGetValue(ControlTypeDisplayExtensionMethods.DisplaySettingsKey, out var controlType) 
                    && controlType == ControlType.Select.Value)
                {
                    if (!displaySettings.TryGetValue("Octopus.SelectOptions", out var selectOptions))
                    {
                        errors.Add($"Variable template '{template.Name}' does not have drop down options set.");
                    }
                    else
                    {
                        var selectLineNumber = 0;
                        if (string.IsNullOrEmpty(selectOptions))
                        {
                            errors.Add($"Variable template '{template.Name}' does not have drop down options set.");
                        }
                        else
                        {
                            // Windows line endings are normalized first so no option keeps a
                            // trailing carriage return. A trailing newline leaves an empty last
                            // line, which then fails the delimiter check.
                            foreach (var selectLine in
                                     selectOptions.Replace("\r\n", "\n").Split('\n'))
                            {
                                selectLineNumber++;

                                var fullContextKey = $"Options for variable template '{template.Name}' are invalid - line {selectLineNumber}";

                                // Each check below runs independently, so one line can produce
                                // several errors: b |Banana reports the spaces, and a lone |
                                // reports both a missing value and missing display text.
                                if (!selectLine.Contains("|"))
                                {
                                    errors.Add($"{fullContextKey} does not contain a | delimiter.");
                                }
                                
                                if (selectLine.Contains(" |") || selectLine.Contains("| "))
                                {
                                    errors.Add($"{fullContextKey} contains spaces next to the | delimiter, which can cause binding issues.");
                                }
                                
                                if (selectLine.StartsWith("|"))
                                {
                                    errors.Add($"{fullContextKey} does not contain a value preceding the | delimiter.");
                                }

                                if (selectLine.EndsWith("|"))
                                {
                                    errors.Add($"{fullContextKey} does not contain display text after the | delimiter.");
                                }
                            }
                        }
                    }
                }
            }

            if (errors.Any())
            {
                throw new AggregateDomainException(errors.ToArray());
            }
        }
    }
}
