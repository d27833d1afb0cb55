/*
 * Validates a create command for a library variable set, then stores the new set and a companion
 * variable set that belongs to it, and returns the stored set mapped to a resource. Handle calls
 * AssertCommandIsValid first, so a DomainException from any rule stops the command before an id is
 * allocated or anything is written. After validation, Handle allocates an id and builds the model
 * from the command's fields. It adds the model, then inserts a LibraryVariables record keyed by
 * the new set's id string. That insert needs the id, so allocation must come before it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using Octopus.TinyTypes;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public class CreateLibraryVariableSetsCommandHandler : IHandleCommand<CreateLibraryVariableSetsCommand, CreateLibraryVariableSetsResponse>
    {
        readonly IDocumentStore<LibraryVariableSet, string> documentStore;
        readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;

        public CreateLibraryVariableSetsCommandHandler(IDocumentStore<LibraryVariableSet, string> documentStore, IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore)
        {
            this.documentStore = documentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
        }

        public async Task<CreateLibraryVariableSetsResponse> Handle(CreateLibraryVariableSetsCommand command, CancellationToken cancellationToken)
        {
            AssertCommandIsValid(command);
            // The id comes from the library variable set store before either write, so the same
            // value keys both the model and its companion variable set.
            var model = new LibraryVariableSet(command.SpaceId, command.Name, (await documentStore.AllocateId(cancellationToken)).ToLibraryVariableSetId());
            model.ChangeDescription(command.Description);
            model.ChangeContentType(command.ContentType);
            // Each template resource is converted to a model through
            // ActionTemplateParameterHelper.ResourceToModel before it is set on the set.
            model.ChangeTemplates(command.Templates.Select(ActionTemplateParameterHelper.ResourceToModel).ToList());

            await documentStore.Add(model, cancellationToken);

            // The companion variable set takes its space and owner id from the saved model, so it
            // sits in the same space as the library set it belongs to.
            var variableSet = new LibraryVariables(model.SpaceId, model.Id.ToString(), null);
            // The insert goes through a query executor marked with AsUserWithAllPermissions rather
            // than through documentStore.Add.
            await (await variableSetDocumentStore.GetQueryExecutorAsync(cancellationToken)).AsUserWithAllPermissions().InsertAsync(variableSet, cancellationToken);
            return new CreateLibraryVariableSetsResponse(model.ToLibraryVariableSetResource());
        }

        /// <summary>
        /// Applies each rule in turn and throws a DomainException at the first failure, so a caller
        /// sees only one problem per attempt.
        /// </summary>
        static void AssertCommandIsValid(CreateLibraryVariableSetsCommand command)
        {
            // The check ignores case, so "All" and "ALL" are rejected as well as "all".
            if (command.Name.Equals("all", StringComparison.OrdinalIgnoreCase))
                throw new DomainException("'Name' must not be 'all'.");
            
            // Both bounds count: a 1-character name and a 200-character name pass, while an empty
            // name fails here.
            if (command.Name.Length < 1 || command.Name.Length > 200)
                throw new DomainException("'Name' must be between 1 and 200 characters.");
            
            // Names are grouped with the default string equality, which is case-sensitive, so
            // "Env" and "env" are not treated as duplicates.
            var templateNameDuplicate = command.Templates.GroupBy(template => template.Name)
                                               .Where(group => group.Count() > 1)
                                               .Select(group => group.Key)
                                               .ToList();

            if (templateNameDuplicate.Any())
            {
                // At most 10 names are quoted. For example, 12 duplicate names list the first 10
                // and then append "...", while duplicates A and B give "'A', 'B'".
                var dupes = "'" + string.Join("', '", templateNameDuplicate.Take(10)) + "'" + (templateNameDuplicate.Count > 10 ? "..." : "");
                
                if(templateNameDuplicate.Count == 1)
                {
                    throw new DomainException("Variable template " + dupes +
                                      " is already in use by another variable template. Variable template names must be unique.");
                }

                throw new DomainException("Variable templates " + dupes +
                                          " are already in use by other Variable templates. Variable template must be unique.");
            }

            // Only templates whose display settings mark them as the Select control type need
            // drop-down options, so other templates skip the option checks.
            var selectVariableTemplates = command.Templates.Where(variableTemplate => (variableTemplate.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey) && variableTemplate.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == ControlType.Select.Value));
            
            foreach (var selectVariable in selectVariableTemplates)
            {
                // A missing options key and a null or empty options value produce the same
                // message.
                if (!selectVariable.DisplaySettings.ContainsKey("Octopus.SelectOptions"))
                {
                    throw new DomainException($"Variable template '{selectVariable.Name}' does not have drop down options set.");
                }

                var selectValues = selectVariable.DisplaySettings["Octopus.SelectOptions"];
                if (string.IsNullOrEmpty(selectValues))
                {
                    throw new DomainException($"Variable template '{selectVariable.Name}' does not have drop down options set.");
                }
                // Windows line endings become "\n" before the split, and each line is paired with
                // a number starting at 1. For example, "a|A\r\nb|B" yields ("a|A", 1) and ("b|B",
                // 2). A trailing newline yields an empty last line, which fails the delimiter
                // check.
                var optionLines = selectValues.Replace("\r\n", "\n").Split('\n').Zip(Enumerable.Range(1, Int32.MaxValue));

                foreach (var (line, lineNumber) in optionLines)
                {
                    var errorPrefix = $"Options for variable template '{selectVariable.Name}' are invalid - line {lineNumber}";
                    // Each line needs at least one '|'. A line such as "a|b|c" passes every check
                    // here, because only the delimiter's presence, neighbouring spaces and the
                    // line's ends are tested.
                    if (!line.Contains('|'))
                    {
                        throw new DomainException(errorPrefix + " does not contain a | delimiter.");
                    }

                    // For example, "a |A" and "a| A" both fail at this point.
                    if (line.Contains(" |") || line.Contains("| "))
                    {
                        throw new DomainException(errorPrefix + " contains spaces next to the | delimiter, which can cause binding issues.");
                    }

                    // A line such as "|Text" has no value before the delimiter.
                    if (line.StartsWith("|"))
                    {
                        throw new DomainException(errorPrefix + " does not contain a value preceding the | delimiter.");
                    }

                    // A line such as "value|" has no display text after the delimiter.
                    if (line.EndsWith("|"))
                    {
                        throw new DomainException(errorPrefix + " does not contain display text after the | delimiter.");
                    }
                }
            }
        }
    }
}
