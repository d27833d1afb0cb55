/*
 * Wraps a string as a distinct typed identifier, passing it unchanged to its base.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Infrastructure.Mediator.Blobs;

public class BlobId : CaseInsensitiveStringTinyType
{
    public BlobId(string value) : base(value)
    {
    }
}
