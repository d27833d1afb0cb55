using Newtonsoft.Json.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The inputs of an action or target that comes from a step package, as the JSON object the step
/// package defines.
/// </summary>
public class StepPackageInputsResource
{
    public StepPackageInputsResource(JObject value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Inputs held as another object are read as a JSON object.
    /// </summary>
    public StepPackageInputsResource(object value)
        : this(value as JObject ?? JObject.FromObject(value ?? throw new ArgumentNullException(nameof(value))))
    {
    }

    public JObject Value { get; }

    /// <summary>
    /// The token at a JSON path, or null when the path leads nowhere.
    /// </summary>
    public JToken? GetTokenAt(string path) => Value.SelectToken(path);
}
