/*
 * Prepares step package inputs for sending by clearing the entered value of each sensitive field
 * the input schema reports for the given package id and version. The schema query supplies the
 * paths and the inputs resource resolves each path to a token. Each token that holds a value is
 * rewritten in place with its NewValue set to null. The same inputs instance is then returned.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public class StepPackageInputsResourceService : IStepPackageInputsResourceService
{
    private readonly IStepPackageInputSchemaQuery inputSchemaQuery;
    public StepPackageInputsResourceService(IStepPackageInputSchemaQuery inputSchemaQuery)
    {
        this.inputSchemaQuery = inputSchemaQuery;
    }
    
    /// <summary>
    /// This takes the StepPackageInputs and makes it safe for use over the wire.
    /// It removes any non-bound sensitive values from the inputs before returning them
    /// </summary>
    public StepPackageInputsResource ToWireFormat(string id, string version, StepPackageInputsResource inputs)
    {
        var sensitiveValues = GetNonBoundSensitiveValueTokens(id, version, inputs);
        // The helper is a lazy iterator. The schema query runs when this loop starts, and each
        // path's token is looked up only when the loop reaches it, after the earlier replacements.
        foreach (var (_, sensitiveValueJToken) in sensitiveValues)
        {
            var sensitiveValue = sensitiveValueJToken.ToObject<SensitiveValue>()!;
            // Tokens whose SensitiveValue reports no value are left exactly as they were.
            if (!sensitiveValue.HasValue) continue;
            sensitiveValue.NewValue = null;
            // Replace swaps the token inside its parent container, so the edit lands in the JSON
            // tree the token came from rather than in a detached copy.
            sensitiveValueJToken.Replace(JToken.FromObject(sensitiveValue));
        }
        return inputs;
    }
    
    private IEnumerable<(string, JToken value)> GetNonBoundSensitiveValueTokens(string? id, string? version, StepPackageInputsResource inputs)
    {
        var sensitiveValuePaths = inputSchemaQuery.GetSensitiveValuePaths(id, version, new StepPackageInputs(JObject.FromObject(inputs.Value)));

        foreach (var sensitiveValuePath in sensitiveValuePaths)
        {
            var tokenAt = inputs.GetTokenAt(sensitiveValuePath);
            // Paths that resolve to nothing, or to an Undefined token, are dropped, so absent
            // fields are never rewritten. The caller discards the path element of the tuple.
            if (tokenAt != null && tokenAt.Type != JTokenType.Undefined) yield return (sensitiveValuePath, tokenAt);
        }
    }
}
