namespace CalvaDor.Extensibility.Metadata;

/// <summary>
/// Describes a resource so the portal can draw a form for it: the resource's own description and
/// the shape of each type it holds, the resource's type first.
/// </summary>
public class Metadata
{
    public string? Description { get; set; }

    public List<TypeMetadata> Types { get; set; } = new();
}

/// <summary>
/// One described type: its name and its public properties.
/// </summary>
public class TypeMetadata
{
    public string Name { get; set; } = default!;

    public List<PropertyMetadata> Properties { get; set; } = new();
}

/// <summary>
/// One described property: its name and type name, the label and help text shown for it, whether
/// a value is required, and the values it may take when it offers a fixed set of options.
/// </summary>
public class PropertyMetadata
{
    public string Name { get; set; } = default!;

    public string Type { get; set; } = default!;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public bool IsRequired { get; set; }

    public Dictionary<string, string>? Options { get; set; }
}
