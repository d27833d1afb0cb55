/*
 * Applies an edit to a custom field. It updates the name, description, sort order, type and scopes
 * on the loaded model, reconciles the model's values against the incoming value resources, and
 * saves the model once at the end. Usage lookups from ICustomFieldValueUsageService guard two
 * changes: the type may change only when none of the current values is in use, and values may be
 * dropped only when they are unused. Each check throws before the closing Update, so a rejected
 * command does not save the model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;
using Serilog;

namespace Octopus.Core.Features.CustomFields
{
    public class ModifyCustomFieldCommandHandler : IHandleCommand<ModifyCustomFieldCommand, ModifyCustomFieldResponse>
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IDocumentStore<CustomField, CustomFieldId> customFieldStore;
        private readonly IDocumentStore<CustomFieldValue, CustomFieldValueId> customFieldValueStore;
        private readonly ILogger logger;
        private readonly ICustomFieldValueUsageService customFieldValueUsageService;

        public ModifyCustomFieldCommandHandler(
            IOctopusQueryExecutor queryExecutor,
            IDocumentStore<CustomField, CustomFieldId> customFieldStore,
            IDocumentStore<CustomFieldValue, CustomFieldValueId> customFieldValueStore,
            ILogger logger,
            ICustomFieldValueUsageService customFieldValueUsageService)
        {
            this.queryExecutor = queryExecutor;
            this.customFieldStore = customFieldStore;
            this.logger = logger;
            this.customFieldValueUsageService = customFieldValueUsageService;
            this.customFieldValueStore = customFieldValueStore;
        }

        public async Task<ModifyCustomFieldResponse> Handle(ModifyCustomFieldCommand command, CancellationToken cancellationToken)
        {
            // The cap of 200 values is checked before anything is loaded, so an oversized command
            // fails without touching the store.
            if (command.Values.Count > 200)
            {
                throw new DomainException($"The maximum number of values for a custom field is {200}.");
            }

            var model = await customFieldStore.GetAsync(command.Id, cancellationToken);
            // ChangeName runs before the values are reconciled, and that step reads model.Name to
            // rebuild each value's CanonicalName.
            model.ChangeName(command.Name);
            model.ChangeDescription(command.Description);
            model.ChangeSortOrder(command.SortOrder);

            if (command.Type != model.Type)
            {
                // Usage is looked up for every value currently on the field, so a single used
                // value blocks the type change. The failure is keyed to the Type property.
                var customFieldValueUsages = await customFieldValueUsageService.FindUsagesForCustomFieldValues(model.Values.Select(t => t.CanonicalId.Value), cancellationToken);
                if (CustomFieldValueUsageValidator.IsInUse(customFieldValueUsages))
                {
                    throw new ValidationException(new ValidationResult(new List<ValidationFailure>()
                    {
                        new("Type", "Cannot change the type of a custom field that is in use.")
                    }));
                }

                model.ChangeType(command.Type);
            }

            model.ChangeScope(command.Scopes);
            await EnsureTagsInUseCannotBeDeletedAndCleanupUnusedTags(model, command.Values, cancellationToken);
            await customFieldStore.Update(model, cancellationToken);
            return new ModifyCustomFieldResponse(model.ToCustomFieldResource());
        }

        /// <summary>
        /// Values are matched by Id. Model values missing from the incoming list are removals,
        /// incoming entries whose Id matches a model value are updates, and entries with a null or
        /// empty Id are new. An incoming entry whose non-empty Id matches no model value is neither
        /// updated nor added.
        /// </summary>
        public async Task EnsureTagsInUseCannotBeDeletedAndCleanupUnusedTags(CustomField model, IEnumerable<CustomFieldValueResource> customFieldValues, CancellationToken cancellationToken)
        {
            var customFieldValuesList = customFieldValues.ToList();

            var modelValuesToBeRemoved = model.Values.Where(f => customFieldValuesList.All(t => t.Id != f.Id)).ToList();

            if (modelValuesToBeRemoved.Any())
            {
                var canonicalIdsOfValuesToBeRemoved = modelValuesToBeRemoved.Select(r => r.CanonicalId.Value).ToList();
                var customFieldValueUsages = await customFieldValueUsageService.FindUsagesForCustomFieldValues(canonicalIdsOfValuesToBeRemoved, cancellationToken);
                // Throws before any value is changed, listing every place the removed values are
                // still used.
                CustomFieldValueUsageValidator.AssertCustomFieldsAreNotInUse(customFieldValueUsages);
            }

            var updatedCustomFieldValues = model.Values.Where(f => customFieldValuesList.Any(t => t.Id == f.Id)).ToList();

            foreach (var existingValue in updatedCustomFieldValues)
            {
                var customFieldValueResource = customFieldValuesList.FirstOrDefault(c => c.Id == existingValue.Id);
                if (customFieldValueResource != null)
                {
                    existingValue.Value = customFieldValueResource.Name;
                    existingValue.ChangeDescription(customFieldValueResource.Description);
                    existingValue.ChangeColor(customFieldValueResource.Color);
                    existingValue.SortOrder = customFieldValueResource.SortOrder;
                    existingValue.Value = customFieldValueResource.Name;
                    // CanonicalName is the field name, a slash, then the value name. Renaming a
                    // field to Region while it holds the value EU gives Region/EU on every kept
                    // value.
                    existingValue.CanonicalName = model.Name + "/" + customFieldValueResource.Name;
                }
            }

            var customFieldValuesToAdd = customFieldValuesList.Where(c => string.IsNullOrEmpty(c.Id?.Value)).ToList();

            foreach (var newField in customFieldValuesToAdd)
            {
                // Each new value gets a freshly allocated Id from the value store and the same
                // canonical-name rule, and is linked back to this field through model.Id.
                var customFieldValue = new CustomFieldValue(await customFieldValueStore.AllocateId(cancellationToken), model.Name + "/" + newField.Name, newField.Name, newField.Description, newField.Color, newField.SortOrder, model.Id);
                updatedCustomFieldValues.Add(customFieldValue);
            }

            // The model's values are replaced by the kept and new values only, so removed values
            // drop out here.
            model.ChangeValues(updatedCustomFieldValues);
        }
    }
}
