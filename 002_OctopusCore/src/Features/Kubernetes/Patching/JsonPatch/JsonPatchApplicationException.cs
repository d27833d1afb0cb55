using System;

namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

/// <summary>
/// A JSON Patch operation that cannot be applied to the document: a missing path, a failed test,
/// a move or copy without a source, or an unknown operation.
/// </summary>
public class JsonPatchApplicationException : InvalidOperationException
{
    public JsonPatchApplicationException(string message) : base(message)
    {
    }
}
