/*
 * Domain model for a custom field within a space: a named field of one type, with scopes, a linked
 * tag set, a sort order and up to 200 values. The UniqueConstraint attribute ties Name to SpaceId,
 * so two fields in the same space cannot share a name. The constructor sends name, type, scopes
 * and values through the same Change methods used for later edits, so creation and edits apply the
 * same validation. Id, TagSetId, SortOrder and SpaceId are assigned directly.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.CustomFields;

[UniqueConstraint("CustomFieldNamePerSpace", "A custom field with this name already exists in this space. Please choose a different name.", nameof(Name),nameof(SpaceId))]
public class CustomField : IDocument<CustomFieldId>, IMayHaveSpace
{
    internal static readonly HashSet<char> InvalidCharsForCanonicalComponent = ['/', '\\', ',', '&', '?', '"'];
    
    // The unique ID of the custom field within the space which is provided by the user.
    public string Name { get;  private set; } = string.Empty;

    public CustomFieldType Type { get; private set; } = CustomFieldTypes.MultiSelect;
    
    public ReferenceCollection<CustomFieldScope> Scopes { get; private set; } = new();
    
    public List<CustomFieldValue> Values { get; private set; } = [];

    // EF constructor
    CustomField() { }

    public CustomField(SpaceId spaceId,
        CustomFieldId id,
        string name,
        CustomFieldType type,
        CustomFieldScope[] scopes,
        string tagSetId,
        int sortOrder, 
        List<CustomFieldValue> customFieldValues)
    {
        SpaceId = spaceId;
        Id = id;
        this.SortOrder = sortOrder;
        ChangeName(name);
        ChangeType(type);
        ChangeScope(scopes);
        TagSetId = tagSetId;
        
        ChangeValues(customFieldValues);
    }

    public CustomFieldId Id { get; set; }

    /// <summary>
    /// The ID of the tag set that is linked to the custom field
    /// </summary>
    public string TagSetId { get; set; }

    /// <summary>
    /// The user description for the custom field
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// The sort order for the custom field which facilitates custom ordering based on individual preferences 
    /// </summary>
    public int SortOrder { get; set; }

    public void ChangeDescription(string? description)
    {
        if (description != null)
        {
            // The limit is 10 * 1024 = 10240 characters and is checked before trimming. A null
            // description skips the check and clears the stored value.
            Ensure.LengthIsNotGreaterThan(description, 10 * 1024, nameof(Description));
        }
        this.Description = description?.Trim();
    }

    public void ChangeName(string name)
    {
        Ensure.NameIsValid(name, nameof(Name));
        // The comparison ignores case and matches any name that begins with "Octopus", so
        // "octopusTeam" is rejected as well.
        if (name.StartsWith("Octopus", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException($"Custom field names starting with 'Octopus-' are reserved for Octopus internal use.");
        }
        Name = name.Trim();
    }

    public void ChangeType(CustomFieldType type)
    {
        // The type must be one of CustomFieldTypes.All; otherwise Ensure rejects it before Type
        // changes.
        Ensure.IsOneOf(type, CustomFieldTypes.All, nameof(Type));
        Type = type;
    }
    
    public void ChangeScope(CustomFieldScope[] scopes)
    {
        // Every scope is validated before Scopes is replaced, so one invalid scope throws and
        // leaves the current scopes untouched; an empty array yields an empty collection.
        foreach (var scope in scopes)
        {
            Ensure.IsOneOf(scope, CustomFieldScopes.All, nameof(Scopes));
        }
        Scopes = new ReferenceCollection<CustomFieldScope>(scopes);
    }
    
    public void ChangeSortOrder(int sortOrder)
    {
        this.SortOrder = sortOrder;
    }
    
    public void ChangeValues(List<CustomFieldValue> values)
    {
        // Exactly 200 values are accepted and 201 throw. The list is stored by reference, not
        // copied.
        if (values.Count > 200)
        {
            throw new DomainException("The maximum number of values for a custom field is 200.");
        }
        Values = values;
    }
    public SpaceId SpaceId { get; set; }
}
