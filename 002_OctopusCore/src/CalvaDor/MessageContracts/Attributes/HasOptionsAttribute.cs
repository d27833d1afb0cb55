namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// Marks a resource property whose value is one of a fixed set of options, so the portal offers a
/// choice instead of free text.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HasOptionsAttribute : Attribute
{
}
