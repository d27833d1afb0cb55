/*
 * Normalises SCIM PATCH requests so that each operation without a path, whose value is a flat JSON
 * object, is split into one operation per attribute. Operations that already have a path, or whose
 * value is not a JObject, pass through unchanged and keep their order.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

public static class ScimPatchOpExtensionMethods
{
    public static PatchOperation[] ToPathBasedPatchOperations(this ScimPatchOp scimPatchOp)
    {
        var pathBasedPatchOperations = new List<PatchOperation>();
        foreach (var operation in scimPatchOp.Operations)
        {
            if (operation.Path == null && operation.Value is JObject jsonOperation)
            {
                pathBasedPatchOperations.AddRange(ProcessOperation(operation, jsonOperation));
            }
            else
            {
                pathBasedPatchOperations.Add(operation);
            }
        }

        return pathBasedPatchOperations.ToArray();
    }

    private static IEnumerable<PatchOperation> ProcessOperation(PatchOperation operation, JObject operationValue)
    {
        //This dictionary is used to convert the value of the operation from the request into a dictionary
        var valuesDictionary = operationValue.ToObject<Dictionary<string, object>>();
        if (valuesDictionary == null)
        {
            yield return operation;
        }
        
        // If all values are primitive, convert to granular operations
        else if (valuesDictionary.All(x => IsPrimitiveOrString(x.Value)))
        {
            // For example, a replace with value {"displayName":"Ops","externalId":"e1"} becomes
            // two replace operations with paths displayName and externalId; values are stored as
            // their ToString text, and null stays null.
            foreach (var kvp in valuesDictionary)
            {
                var pathOperation = new PatchOperation
                {
                    Op = operation.Op,
                    Path = new ScimPath(kvp.Key),
                    Value = kvp.Value?.ToString()
                };
                yield return pathOperation;
            }
        }
        else
        {
            // A nested object or array anywhere in the value keeps the whole operation as it was,
            // so no partial split happens.
            yield return operation;
        }
    }

    private static bool IsPrimitiveOrString(object value)
    {
        // JValue covers primitive JSON tokens that were not converted to plain .NET values.
        return value switch
        {
            null => true,
            string => true,
            bool => true,
            int or long or decimal or double or float => true,
            JValue => true, // handles any primitive JSON value
            _ => false
        };
    }
}
