using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// This resource describes a document type
/// </summary>
public class DocumentTypeResource : INamedResource
{
    /// <summary>
    /// The ID of the DocumentType document on the server
    /// </summary>
    public string Id { get; set; } = default!;

    /// <summary>
    /// A nice name for the document type e.g., a Project or a Machine.
    /// </summary>
    public string Name { get; set; } = default!;
}
