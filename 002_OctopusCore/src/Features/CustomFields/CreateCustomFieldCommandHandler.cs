/*
 * Creates a custom field from a command and stores it. It first allocates an id for the field,
 * then one id per requested value, and builds each value pointing back at the field. It records
 * the description, fills in a sort order when none was supplied, and saves the field with its
 * values. It returns a resource mapped from the saved field.
 */
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;
using Octopus.Core.Features.CustomFields.Mapping;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Serilog;

namespace Octopus.Core.Features.CustomFields;

public class CreateCustomFieldCommandHandler : IHandleCommand<CreateCustomFieldCommand, CreateCustomFieldResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IDocumentStore<CustomField, CustomFieldId> customFieldStore;
    readonly IDocumentStore<CustomFieldValue, CustomFieldValueId> customFieldValueStore;
    readonly ILogger logger;

    public CreateCustomFieldCommandHandler(IOctopusQueryExecutor queryExecutor,
        IDocumentStore<CustomField, CustomFieldId> customFieldStore,
        IDocumentStore<CustomFieldValue, CustomFieldValueId> customFieldValueStore,
        ILogger logger)
    {
        this.queryExecutor = queryExecutor;
        this.customFieldStore = customFieldStore;
        this.customFieldValueStore = customFieldValueStore;
        this.logger = logger;
    }

    public async Task<CreateCustomFieldResponse> Handle(CreateCustomFieldCommand command, CancellationToken cancellationToken)
    {
        // The field id comes first because every value below stores it as its owner, and the
        // constructor also uses its Value.
        var customFieldId = await customFieldStore.AllocateId(cancellationToken);

        // Value ids are allocated concurrently, but Task.WhenAll returns results in the order of
        // command.Values. Each value's key joins the names: field "Region" and value "EU" give
        // "Region/EU".
        var customFieldValues = await Task.WhenAll(command.Values.Select(async p =>
             new CustomFieldValue(
                             await customFieldValueStore.AllocateId(cancellationToken),
                             command.Name + '/' + p.Name,
                             p.Name,
                             p.Description,
                             p.Color,
                             p.SortOrder,
                             customFieldId)));

        var customField = new CustomField(command.SpaceId, customFieldId, command.Name, command.Type, command.Scopes, customFieldId.Value, command.SortOrder, customFieldValues.ToList());
        customField.ChangeDescription(command.Description);

        // This must run before Add so the stored field carries the sort order. With three fields
        // already stored, a SortOrder of 0 becomes 3.
        EnsureSortOrderIsAssigned(queryExecutor, customField);

        await customFieldStore.Add(customField, cancellationToken);

        return new CreateCustomFieldResponse(customField.ToCustomFieldResource());
    }

    public static void EnsureSortOrderIsAssigned(IOctopusQueryExecutor queryExecutor, CustomField tag)
    {
        // Only zero or negative values are replaced; a positive sort order supplied by the caller
        // is kept, even if another field already uses it.
        if (tag.SortOrder <= 0)
            tag.ChangeSortOrder(queryExecutor.Query<CustomField>().Count());
    }
}
