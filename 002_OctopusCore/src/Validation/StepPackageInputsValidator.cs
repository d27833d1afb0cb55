/*
 * Validates a step package's inputs in two stages. First the package's input schema is fetched
 * from the store and checked by the schema validator, and any errors found there end the
 * validation. Otherwise the package's validation script and a shared validator tool are evaluated
 * in the Jint engine. The tool is then called with the inputs, the schema and the script's
 * function. It returns an array of objects with error and inputPath fields, and each object is
 * mapped to a StepInputValidationError.
 */
using Octopus.Core.StepPackages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Array;
using Jint.Native.Object;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using Serilog;

namespace Octopus.Core.Validation;

public class StepPackageInputsValidator : IStepPackageInputsValidator
{
    private readonly IStepPackageStore store;
    private readonly Engine engine;
    private readonly ILogger logger;
    private readonly StepPackageInputsSchemaValidator schemaBasedValidator;
    private readonly IStepFrameworkToolStore stepFrameworkToolStore;

    public StepPackageInputsValidator(IStepPackageStore store, Engine engine, ILogger logger,
        StepPackageInputsSchemaValidator schemaBasedValidator, IStepFrameworkToolStore stepFrameworkToolStore)
    {
        this.store = store;
        this.engine = engine;
        this.logger = logger;
        this.schemaBasedValidator = schemaBasedValidator;
        this.stepFrameworkToolStore = stepFrameworkToolStore;
    }

    public async Task<IReadOnlyList<StepInputValidationError>> Validate(string stepId, string version, object inputs, CancellationToken cancellationToken)
    {
        // GetInputSchema throws ApplicationException when the store has no schema for this step
        // and version.
        var rawSchema = await GetInputSchema(stepId, version, cancellationToken);
        if (rawSchema is null)
        {
            logger.Verbose("No input schema could be found for step {StepId} (v{Version}).", stepId, version);
        }
        else
        {
            var errors = await schemaBasedValidator.Validate(inputs, rawSchema, cancellationToken);

            if (errors.Any())
                return errors;
        }

        //Give the validator access to `console.log` as a validator script author might throw it in unintentionally, should remain undocumented
        var console = new JsObject(engine);
        // This sets console on the injected engine, so it replaces any console value set there
        // earlier.
        console.Set("log", JsValue.FromObject(engine, (Action<object>)Console.WriteLine));
        engine.SetValue("console", console);

        // This lookup blocks synchronously and uses CancellationToken.None; any result other than
        // ISuccessResult<string> counts as no script and gives no errors.
        var result = store.TryGetValidation(stepId, version, CancellationToken.None).GetAwaiter().GetResult() as ISuccessResult<string>;
        if (result is null)
        {
            logger.Verbose("No validator was registered for step {StepId}", stepId);
            return Array.Empty<StepInputValidationError>();
        }

        // The script's default export is the validation function that is later passed to the tool.
        var stepPackageValidation = engine.EvaluateDefaultExport(result.Value);

        if (stepPackageValidation == JsValue.Undefined)
        {
            logger.Verbose("No validation function could be located within the validator for step {StepId}", stepId);
            return Array.Empty<StepInputValidationError>();
        }

        // The tool code is fetched and evaluated on every call, and InvalidOperationException is
        // thrown if it has no default export.
        var validator = await GetValidator(cancellationToken);

        var schema = engine.ParseJson(rawSchema ?? "{}");
        // The inputs are serialized with Newtonsoft and parsed back inside the engine, so the
        // script sees plain JSON values.
        var step = engine.ParseJson(JsonConvert.SerializeObject(inputs));

        // The tool's return value is read as an array, and each element as an object, in the order
        // the tool returns them.
        return validator.Call(step, schema, stepPackageValidation)
            .AsArray()
            .Select(value => ConvertToValidationError(value.AsObject()))
            .ToList();
    }

    /// <summary>
    /// Maps one result object: error becomes the message and inputPath becomes the path. For
    /// example, inputPath [a, 1] gives a[1].
    /// </summary>
    private static StepInputValidationError ConvertToValidationError(ObjectInstance result)
    {
        var message = result.Get("error").ToString();
        var path = StepPackageInputPath.CreateFromSegments(result.Get("inputPath").AsArray()
            .Select(s => s.ToString()));
        return new StepInputValidationError(path, message);
    }

    private async Task<JsValue> GetValidator(CancellationToken cancellationToken)
    {
        var validatorCode = await stepFrameworkToolStore.GetValidator(cancellationToken);
        var validator = engine.EvaluateDefaultExport(validatorCode);
        if (validator == null || validator == JsValue.Undefined)
        {
            throw new InvalidOperationException("No function could be located within the step validator tool");
        }

        return validator;
    }

    /// <summary>
    /// Failure to find a schema throws rather than returning, so the caller's validation stops with
    /// ApplicationException.
    /// </summary>
    private async Task<string> GetInputSchema(string stepId, string version, CancellationToken cancellationToken)
    {
        var schemaResult = await store.TryGetInputSchema(stepId, version, cancellationToken) as ISuccessResult<string>;

        if (schemaResult is not null)
        {
            return schemaResult.Value;
        }

        throw new ApplicationException("Could not find schema for step package " + stepId);
    }
}

/// <summary>
/// Provides a lazy Select over a Jint ArrayInstance; it maps each element as the array is
/// enumerated and is used for both the result array and inputPath.
/// </summary>
internal static class JsValueExtensionMethods
{
    public static IEnumerable<T> Select<T>(this ArrayInstance array, Func<JsValue, T> map)
    {
        foreach (var value in array)
        {
            yield return map(value);
        }
    }
}
