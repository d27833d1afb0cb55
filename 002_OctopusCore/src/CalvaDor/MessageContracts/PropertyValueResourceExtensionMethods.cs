using Octopus.Variables;

namespace CalvaDor.MessageContracts;

public static class PropertyValueResourceExtensionMethods
{
    /// <summary>
    /// The API form of a stored value. A secret's text is never returned: the client learns only
    /// whether a value is stored. A null value stays null.
    /// </summary>
    public static PropertyValueResource? ToResource(this PropertyValue? model)
    {
        if (model == null)
            return null;

        if (model.IsSensitive)
            return new PropertyValueResource(new SensitiveValue { HasValue = model.Value != null });

        return new PropertyValueResource(model.Value);
    }
}
