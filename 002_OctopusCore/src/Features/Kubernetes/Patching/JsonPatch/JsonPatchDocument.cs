/*
 * Applies JSON Patch operations to a System.Text.Json node tree. JsonPatchDocument.Apply clones
 * the input once and passes the result through each JsonPatchOperation in order. Each operation
 * returns the root, because one on the empty path replaces the whole document. The operations are
 * built from the Get, Add and Remove helpers, which walk a JsonPointer's tokens and throw
 * JsonPatchApplicationException when a step cannot be taken. A failure partway through leaves the
 * clone partly changed but the caller's document untouched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

/// <summary>
/// A JSON Patch (RFC 6902): operations applied in order to a JSON document. Applying works on a
/// copy, so the document passed in is left as it was.
/// </summary>
public class JsonPatchDocument : List<JsonPatchOperation>
{
    public JsonNode? Apply(JsonNode? document)
    {
        // A null document stays null unless an operation on the empty path supplies a new root;
        // any other operation then throws because its parent cannot be found.
        var result = document?.DeepClone();
        foreach (var operation in this)
            result = operation.Apply(result);
        return result;
    }
}

/// <summary>
/// One operation of a JSON Patch; From is read by move and copy, Value by add, replace and test.
/// </summary>
public class JsonPatchOperation
{
    [JsonPropertyName("op")]
    public OperationType Op { get; set; }

    [JsonPropertyName("path")]
    public JsonPointer Path { get; set; }

    [JsonPropertyName("from")]
    public JsonPointer? From { get; set; }

    [JsonPropertyName("value")]
    public JsonNode? Value { get; set; }

    public JsonNode? Apply(JsonNode? document)
    {
        switch (Op)
        {
            case OperationType.Add:
                // The value is cloned because a JsonNode can have only one parent; attaching the
                // operation's own node would bind it to this document and break a second Apply of
                // the same patch.
                return Add(document, Path, Value?.DeepClone());
            case OperationType.Remove:
                Remove(document, Path);
                return document;
            case OperationType.Replace:
                // Replacing the root skips Remove, which refuses the empty path.
                if (Path.IsEmpty)
                    return Value?.DeepClone();
                // Removing first makes a missing target throw; re-adding puts the value back in
                // place, e.g. [a,b,c] with /1 replaced by x becomes [a,c] and then [a,x,c].
                Remove(document, Path);
                return Add(document, Path, Value?.DeepClone());
            case OperationType.Move:
            {
                // Path is resolved after the removal, e.g. moving /0 to /2 in [a,b,c] removes a to
                // give [b,c] and then inserts at 2 to give [b,c,a].
                var from = RequireFrom();
                var moved = Get(document, from)?.DeepClone();
                Remove(document, from);
                return Add(document, Path, moved);
            }
            case OperationType.Copy:
                return Add(document, Path, Get(document, RequireFrom())?.DeepClone());
            case OperationType.Test:
                // Get throws for an absent path, so a test at a missing location fails with the
                // path error rather than this message.
                if (!JsonNode.DeepEquals(Get(document, Path), Value))
                    throw new JsonPatchApplicationException($"JSON Patch test failed at '{Path}'.");
                return document;
            default:
                throw new JsonPatchApplicationException($"Unknown JSON Patch operation '{Op}'.");
        }
    }

    JsonPointer RequireFrom() => From ?? throw new JsonPatchApplicationException($"JSON Patch {Op} at '{Path}' has no 'from'.");

    /// <summary>
    /// Walks one token at a time from the root: an object step needs the property, an array step
    /// needs an index from 0 to Count-1, and anything else, including "-" or a step below a JSON
    /// null, throws.
    /// </summary>
    static JsonNode? Get(JsonNode? document, JsonPointer pointer)
    {
        var node = document;
        foreach (var token in pointer.Tokens)
        {
            node = node switch
            {
                JsonObject obj when obj.TryGetPropertyValue(token, out var child) => child,
                JsonArray array when int.TryParse(token, out var index) && index >= 0 && index < array.Count => array[index],
                _ => throw new JsonPatchApplicationException($"JSON Patch path '{pointer}' does not exist.")
            };
        }

        return node;
    }

    /// <summary>
    /// Resolves the parent from every token but the last, then sets or inserts; returns the same
    /// root, or the value itself for the empty path.
    /// </summary>
    static JsonNode? Add(JsonNode? document, JsonPointer pointer, JsonNode? value)
    {
        if (pointer.IsEmpty)
            return value;

        var parent = Get(document, new JsonPointer(pointer.Tokens[..^1]));
        var last = pointer.Tokens[^1];
        switch (parent)
        {
            case JsonObject obj:
                // An existing property is overwritten, as add allows for objects.
                obj[last] = value;
                break;
            case JsonArray array when last == "-":
                array.Add(value);
                break;
            // Count is accepted as well, so an index equal to the length appends, like "-"; [a,b]
            // with /2 gives [a,b,x].
            case JsonArray array when int.TryParse(last, out var index) && index >= 0 && index <= array.Count:
                array.Insert(index, value);
                break;
            default:
                throw new JsonPatchApplicationException($"JSON Patch path '{pointer}' cannot be added to.");
        }

        return document;
    }

    /// <summary>
    /// Stricter than Add: the object key must exist and the array index must be below Count.
    /// </summary>
    static void Remove(JsonNode? document, JsonPointer pointer)
    {
        if (pointer.IsEmpty)
            throw new JsonPatchApplicationException("JSON Patch cannot remove the whole document.");

        var parent = Get(document, new JsonPointer(pointer.Tokens[..^1]));
        var last = pointer.Tokens[^1];
        switch (parent)
        {
            case JsonObject obj when obj.ContainsKey(last):
                obj.Remove(last);
                break;
            case JsonArray array when int.TryParse(last, out var index) && index >= 0 && index < array.Count:
                array.RemoveAt(index);
                break;
            default:
                throw new JsonPatchApplicationException($"JSON Patch path '{pointer}' does not exist.");
        }
    }
}
