/*
 * One selectable value of a custom field, stored as an owned entity of that field. The display
 * text lives in Value and is exposed as Name, while color and description pass through their
 * validating Change methods. The IsMatch overloads compare an incoming identifier against this
 * value's Id, its field-qualified CanonicalId, or its canonical name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Model.CustomFields;

[Owned]
public class CustomFieldValue : IDeepCloneable<CustomFieldValue>, IDocument<CustomFieldValueId>
{
    // EF constructor
    CustomFieldValue() { }

    public CustomFieldValue(
        CustomFieldValueId id, 
        string canonicalName,
        string name, 
        string? description, 
        string? color, 
        int sortOrder, 
        CustomFieldId ownerId)
    {
        Id = id;
        // Color and description go through the Change methods, so the constructor applies the same
        // validation as later edits.
        this.ChangeColor(color);
        this.ChangeDescription(description);
        SortOrder = sortOrder;
        Value = name;
        CustomFieldId = ownerId;
        CanonicalName = canonicalName;
    }
    public CustomFieldValueId Id { get; set; }
    public string Name => Value;
    
    public string CanonicalName { get; set; }
    
    public string? Description { get; private set; }
    public string? Color { get; private set; }
    public int SortOrder { get; set; }
    public string Value { get; set; }
    /// <summary>
    /// The owning field's ID, set only by the constructor; CanonicalId combines it with this
    /// value's Id.
    /// </summary>
    CustomFieldId CustomFieldId { get; set; }

    public void ChangeDescription(string? description)
    {
        if (description != null)
        {
            Ensure.LengthIsNotGreaterThan(description, 10 * 1024, nameof(Description));
        }
        this.Description = description?.Trim();
    }
    
    public void ChangeColor(string? color)
    {
        // Accepts "#" followed by exactly six or three hex digits, in either case, e.g. "#1A2b3C"
        // or "#fff". A null color skips the check and clears the stored color.
        var validColorRegex = "^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$";

        if (color != null
            && !System.Text.RegularExpressions.Regex.IsMatch(color, validColorRegex))
        {
            throw new DomainException("Tag color must be in the format of a valid hex-based color code.");
        }
        this.Color = color?.Trim();
    }

    [NotMapped]
    [JetBrains.Annotations.NotNull]
    [UsedImplicitly]
    public CustomFieldValueCanonicalId CanonicalId => $"{CustomFieldId}/{Id}".ToCustomFieldValueCanonicalId();
    
    [NotMapped]
    [JetBrains.Annotations.NotNull, UsedImplicitly]
    public CustomFieldValueCanonicalName CustomFieldValueCanonicalName => CanonicalName.ToCustomFieldValueCanonicalName();
    
    /// <summary>
    /// This compares against the combined "field/value" form that CanonicalId produces, and also
    /// against Id.
    /// </summary>
    public bool IsMatch(CustomFieldValueCanonicalId id) => id.Value.EqualsIgnoreCase(CanonicalId.Value) || id.Value.EqualsIgnoreCase(Id.Value) ? true : false;
    
    /// <summary>
    /// This overload uses the canonical-name type's own equality instead of the case-insensitive
    /// comparison used by the other two overloads.
    /// </summary>
    public bool IsMatch(CustomFieldValueCanonicalName name) => name == CustomFieldValueCanonicalName ? true : false;
    
    /// <summary>
    /// Checks, ignoring case, whether the input equals either the bare Id or the canonical name;
    /// the combined CanonicalId form is not tried here.
    /// </summary>
    public bool IsMatch(CustomFieldValueCanonicalIdOrName idOrName)
    {
        if (idOrName.Value.EqualsIgnoreCase(Id.Value))
        {
            return true;
        }

        if (idOrName.Value.EqualsIgnoreCase(CustomFieldValueCanonicalName.Value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies the stored fields straight through the private setters, so ChangeColor and
    /// ChangeDescription are not run again on the copy.
    /// </summary>
    public CustomFieldValue DeepClone() => new()
    {
        Id = Id,
        Description = Description,
        Value = Value,
        CanonicalName = CanonicalName,
        Color = Color,
        SortOrder = SortOrder,
    };
}
