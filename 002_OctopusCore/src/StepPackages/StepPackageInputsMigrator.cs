/*
 * Converts a step's stored inputs from one major version of its step package to another by running
 * JavaScript in a shared Jint engine. Migrate returns the inputs unchanged when the major versions
 * match. Otherwise it loads the framework's migrator function and resolves the latest package
 * version for the target major. It loads the package's own migration only when moving upward. It
 * then passes the inputs and both versions' input schemas to the migrator. The engine is shared
 * state: each call sets its "console" global and evaluates modules on it. The script's output is
 * turned back into JSON with nulls sanitized.
 */
using Jint;
using Jint.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Data;
using Octopus.Versioning.Semver;
using Serilog;

namespace Octopus.Core.StepPackages;

public class StepPackageInputsMigrator(
        IStepPackageStore store,
        Engine engine,
        ILogger logger,
        IStepFrameworkToolStore stepFrameworkToolStore)
    : IStepPackageInputsMigrator
{
    public async Task<StepPackageInputsMigrationResult> Migrate(
        string stepId,
        string currentVersion,
        int targetMajorVersion,
        StepPackageInputs inputs,
        CancellationToken cancellationToken)
    {
        var semanticVersion = SemVerFactory.TryCreateVersion(currentVersion);

        if (semanticVersion is null)
        {
            throw new InvalidOperationException($"Invalid version '{currentVersion}' provided");
        }

        var currentMajorVersion = semanticVersion.Major;

        // For example, current "2.3.1" with target major 2 returns the original version string and
        // inputs without touching the engine.
        if (currentMajorVersion == targetMajorVersion)
        {
            // No migration necessary
            return new StepPackageInputsMigrationResult(currentVersion, inputs);
        }

        var migrator = await GetMigrator(cancellationToken);

        // Yields the latest version string within the target major; null means the store has none,
        // and the migration cannot proceed.
        var targetVersion = store.TryGetLatestVersionForMajorVersion(stepId, targetMajorVersion);

        if (targetVersion is null)
        {
            throw new InvalidOperationException($"Could not find a step package version for step {stepId} and migration target major version {targetMajorVersion}");
        }

        logger.Verbose("Attempting to migrate inputs for step {StepId} from version {CurrentVersion} to version {TargetVersion}", stepId, currentVersion, targetVersion);

        var console = new JsObject(engine);
        // Makes console.log inside the migration scripts write to the logger through the object's
        // ToString.
        console.Set("log", JsValue.FromObject(engine, (Action<object>)(obj =>
        {
            logger.Information("{Message:l}", obj.ToString());
        })));
        engine.SetValue("console", console);

        // Only upgrades get a package-specific migration, taken from the target version. For a
        // downgrade, such as from 3 to 2, Undefined is passed and the framework migrator works
        // without one.
        var stepPackageMigration = targetMajorVersion > currentMajorVersion ? GetStepPackageMigration(stepId, targetVersion) : JsValue.Undefined;

        var currentVersionInputsSchema = await GetInputSchema(stepId, currentVersion, cancellationToken);
        var targetVersionInputsSchema = await GetInputSchema(stepId, targetVersion, cancellationToken);

        var currentVersionInputsSchemaForJint = engine.ParseJson(currentVersionInputsSchema);
        var targetVersionInputsSchemaForJint = engine.ParseJson(targetVersionInputsSchema);

        // Inputs are serialized to JSON text and then parsed by the engine, so the script receives
        // plain JavaScript objects rather than .NET objects.
        var inputsForMigration = engine.ParseJson(JsonConvert.SerializeObject(inputs.Value));

        // The argument order must match the parameter order of the migrator's default-exported
        // function.
        var result = migrator.Call(
            inputsForMigration,
            currentVersion,
            currentVersionInputsSchemaForJint,
            targetVersion,
            targetVersionInputsSchemaForJint,
            stepPackageMigration
        ).ToObject();

        if (result == null)
        {
            throw new InvalidOperationException("Migration function returned null");
        }

        var jObject = JObject.FromObject(result);

        // The script's output goes through SanitizeNullsInJToken before being wrapped as
        // StepPackageInputs.
        var sanitizedJToken = StepPackageInputsMigrationJTokenHelpers.SanitizeNullsInJToken(jObject);

        // The result reports the resolved target version, not the requested major number.
        return new StepPackageInputsMigrationResult(targetVersion, new StepPackageInputs(JObject.FromObject(sanitizedJToken)));
    }

    async Task<string> GetInputSchema(string stepId, string version, CancellationToken cancellationToken)
    {
        // Any result that is not a successful string result, including a failure, becomes an
        // exception.
        if (await store.TryGetInputSchema(stepId, version, cancellationToken) is not ISuccessResult<string> result)
        {
            throw new InvalidOperationException($"No input schema could be found for step {stepId} and version {version}");
        }

        return result.Value;
    }

    async Task<JsValue> GetMigrator(CancellationToken cancellationToken)
    {
        var migratorCode = await stepFrameworkToolStore.GetMigrator(cancellationToken);
        // The migrator tool's code is evaluated as a module, and its default export is used as the
        // function.
        var migratorFunction = engine.EvaluateDefaultExport(migratorCode);

        if (migratorFunction is null || migratorFunction == JsValue.Undefined)
        {
            throw new InvalidOperationException("No function could be located within the step migrator tool");
        }

        return migratorFunction;
    }

    JsValue GetStepPackageMigration(string stepId, string version)
    {
        // Blocks synchronously on the store call without cancellation, since this method is not
        // async.
        if (store.TryGetMigration(stepId, version, CancellationToken.None).GetAwaiter().GetResult() is not ISuccessResult<string> result)
        {
            throw new InvalidOperationException($"No migration file was registered for step {stepId} and version {version}");
        }

        var migratorFunction = engine.EvaluateDefaultExport(result.Value);

        if (migratorFunction is null || migratorFunction == JsValue.Undefined)
        {
            throw new InvalidOperationException($"No migration function could be located within the migration file for step {stepId} and version {version}");
        }

        return migratorFunction;
    }
}
