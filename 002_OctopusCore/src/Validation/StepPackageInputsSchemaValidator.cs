/*
 * Checks step package inputs against a JSON schema. The inputs are turned into a JToken and JSON
 * text, the schema text is parsed by the injected factory, and the schema's errors are filtered
 * and mapped to StepInputValidationError values. Any error on a string value that looks like
 * #{...} is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NJsonSchema.Validation;
using Octopus.Core.Serialization.Json;

namespace Octopus.Core.Validation;

public class StepPackageInputsSchemaValidator
{
    private readonly IJsonSchemaFactory jsonSchemaFactory;

    public StepPackageInputsSchemaValidator(IJsonSchemaFactory jsonSchemaFactory)
    {
        this.jsonSchemaFactory = jsonSchemaFactory;
    }

    public async Task<IReadOnlyList<StepInputValidationError>> Validate(object inputs, string rawSchema, CancellationToken cancellationToken)
    {
        var inputsToken = JToken.FromObject(inputs);
        var inputsJson = inputsToken.ToString();

        var schema = await jsonSchemaFactory.FromJson(rawSchema, cancellationToken);
        var result = schema.Validate(inputsJson);

        // An error is kept unless the value at its path is a #{...} string; it is also kept when
        // the path resolves to no token.
        return result
            .Where(e => FilterBoundVariableErrors(e, inputsToken))
            .Select(CreateStepInputValidationError)
            .ToList();
    }

    private static bool FilterBoundVariableErrors(ValidationError error, JToken inputs)
    {
        // The trimmed schema path is used as a JSONPath into the serialized inputs; for example,
        // #/port becomes port.
        var token = inputs.SelectToken(TrimJsonPath(error.Path));
        if (token != null &&
            token.Type == JTokenType.String &&
            token.Value<string>().StartsWith("#{") &&
            token.Value<string>().EndsWith('}'))
            return false;
        return true;
    }

    private static StepInputValidationError CreateStepInputValidationError(ValidationError error)
    {
        // The failure path and the message both use the trimmed path, and the message also names
        // the schema error kind.
        return new StepInputValidationError(StepPackageInputPath.CreateFromPath(TrimJsonPath(error.Path)), $"Input format error: Path: {TrimJsonPath(error.Path)}. Error: {error.Kind}");
    }

    private static string TrimJsonPath(string? path)
    {
        // A null path, or one shorter than two characters, becomes empty.
        if (path == null || path.Length < 2)
            return string.Empty;

        //This removes '#.' or '#/' from the beginning of the path
        return path[2..];
    }
}
