/*
 * Finds which input paths of a step package carry a given schema extension flag. It loads the
 * step's input schema from the store, parses it, and walks the root definition's properties
 * alongside the actual inputs, keeping nodes that declare the flag. The store lookup and schema
 * parsing are asynchronous but are waited on synchronously, without cancellation. GetSchema throws
 * when no schema exists, whereas the path queries log a warning and return no paths. Because of
 * that, callers see a step without a schema as having nothing to transform.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Json;
using Octopus.Core.StepPackages;
using Octopus.Data;
using Serilog;

namespace Octopus.Core.StepPackages;

public class StepPackageInputSchemaQuery : IStepPackageInputSchemaQuery
{
    private readonly IStepPackageStore store;
    private readonly ILogger logger;
    readonly IJsonSchemaFactory jsonSchemaFactory;

    public StepPackageInputSchemaQuery(IStepPackageStore store, ILogger logger, IJsonSchemaFactory jsonSchemaFactory)
    {
        this.store = store;
        this.logger = logger;
        this.jsonSchemaFactory = jsonSchemaFactory;
    }

    public JsonSchema GetSchema(string stepId, string version)
    {
        if (store.TryGetInputSchema(stepId, version, CancellationToken.None).GetAwaiter().GetResult() is not ISuccessResult<string> schemaResult)
            throw new InvalidOperationException($"Could not locate schema for step with Id {stepId} and version {version}");

        return jsonSchemaFactory.FromJson(schemaResult.Value).GetAwaiter().GetResult();
    }

    public IEnumerable<string> GetSensitiveValuePaths(string stepId, string version, StepPackageInputs inputs)
    {
        return Get(stepId, version, "isSensitiveValue", inputs);
    }

    public IEnumerable<string> GetPackageReferencePaths(string stepId, string version, StepPackageInputs inputs)
    {
        return Get(stepId, version, "isPackageReference", inputs);
    }

    public IEnumerable<string> GetAccountReferencePaths(string stepId, string version, StepPackageInputs inputs)
    {
        return Get(stepId, version, "isAccount", inputs);
    }

    public IEnumerable<string> GetContainerImageReferencePaths(string stepId, string version, StepPackageInputs inputs)
    {
        return Get(stepId, version, "isContainerImageReference", inputs);
    }

    public IEnumerable<string> GetGitSourceReferencePaths(string stepId, string version, StepPackageInputs inputs)
    {
        return Get(stepId, version, "isGitSourceReference", inputs);
    }

    /// <summary>
    /// The schema is fetched and parsed again on every call, so one processing pass that asks for
    /// several flags loads it several times. The walk is given an empty string as its starting
    /// path. Its predicate matches any schema node that declares the named extension property.
    /// </summary>
    private IEnumerable<string> Get(string stepId, string version, string propertyName, StepPackageInputs inputs)
    {

        if (store.TryGetInputSchema(stepId, version, CancellationToken.None).GetAwaiter().GetResult() is not ISuccessResult<string> schemaResult)
        {
            logger.Warning("Could not locate schema for step with Id {StepId} and version {Version}", stepId, version);
            return [];
        }

        var jsonSchema = jsonSchemaFactory.FromJson(schemaResult.Value).GetAwaiter().GetResult();

        return StepPackageSchemaParser.LocatePathsInObject(
            string.Empty,
            StepPackageSchemaParser.GetRootDefinition(jsonSchema).Properties,
            inputs,
            jsonSchema => jsonSchema.ContainsExtensionProperty(propertyName));
    }
}
