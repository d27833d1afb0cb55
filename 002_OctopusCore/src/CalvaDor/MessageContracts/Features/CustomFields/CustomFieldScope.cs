using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// What the values of a custom field may be put on, by name, compared without regard to case.
/// <see cref="CustomFieldScopes"/> holds the known scopes.
/// </summary>
public class CustomFieldScope : CaseInsensitiveStringTinyType
{
    public CustomFieldScope(string value) : base(value)
    {
    }
}

/// <summary>
/// The scopes a custom field can have: the owners of its values (EnvironmentCustomFieldValue and
/// TenantCustomFieldValue).
/// </summary>
public static class CustomFieldScopes
{
    public static readonly CustomFieldScope Environment = new("Environment");
    public static readonly CustomFieldScope Tenant = new("Tenant");

    public static readonly CustomFieldScope[] All = [Environment, Tenant];
}
