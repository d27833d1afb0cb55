/*
 * Records who last modified a document and when, both optional.
 */
using System;

namespace Octopus.Core.Model
{
    public class OctopusDocumentMetadata
    {
        public string? LastModifiedBy { get; set; }
        public DateTimeOffset? LastModifiedOn { get; set; }
    }
}
