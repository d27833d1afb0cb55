using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Describes an extension (e.g. a script module or community step template)
/// </summary>
[MessageContract]
public class ExtensionsInfoResource : Resource
{
    /// <summary>
    /// The name of the extension
    /// </summary>
    public string Name { get; set; } = default!;

    /// <summary>
    /// If the extension is a NuGet package, the underlying package name
    /// </summary>
    public string AssemblyName { get; set; } = default!;

    /// <summary>
    /// The author of the extension.
    /// </summary>
    public string Author { get; set; } = default!;

    /// <summary>
    /// The version of the extension.
    /// </summary>
    public string Version { get; set; } = default!;

    /// <summary>
    /// A plain bool, so it reads as false when unset and, unlike the string members above, never
    /// holds null.
    /// </summary>
    public bool IsCustom { get; set; }
}
