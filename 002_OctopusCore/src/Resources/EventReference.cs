using System;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Resources;

/// <summary>
/// Defines a reference to a document
/// </summary>
[GenerateIEquatable]
public partial class EventReference(string referencedDocumentId, int startIndex, int length) : IEquatable<EventReference>
{
    /// <summary>
    /// The id of the referenced document
    /// </summary>
    public string ReferencedDocumentId { get; } = referencedDocumentId;

    /// <summary>
    /// The start index of the document reference in the message
    /// </summary>
    public int StartIndex { get; } = startIndex;

    /// <summary>
    /// The number of characters in the document reference
    /// </summary>
    public int Length { get; } = length;
}
