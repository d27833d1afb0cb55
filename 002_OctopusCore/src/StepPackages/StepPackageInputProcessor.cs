/*
 * Rewrites the JSON inputs held in step-package variables before they are used. The input schema
 * marks which paths hold accounts, sensitive values, package or Git source references, and
 * container image references. Each public method parses the inputs variable, replaces the tokens
 * at those paths, and writes the whole result back through setVariable. Deployment target inputs
 * and step executor inputs live under different variable names and get different sets of
 * transforms. Account expansion is asynchronous because details come from the supplied retriever.
 * The third setVariable argument is true only for flattened sensitive values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Json;
using Octopus.Core.StepPackages;
using Octopus.Core.StepPackages.InputTokens;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
namespace Octopus.Core.StepPackages;

public class StepPackageInputProcessor : IStepPackageInputProcessor
{
    readonly IStepPackageInputSchemaQuery inputSchemaQuery;

    public StepPackageInputProcessor(IStepPackageInputSchemaQuery inputSchemaQuery)
    {
        this.inputSchemaQuery = inputSchemaQuery;
    }

    /// <summary>
    /// Lazily yields a path and id for each account-reference path whose token is a plain value.
    /// The id is that value's invariant-culture text. Paths whose token is missing, an object or an
    /// array yield nothing.
    /// </summary>
    public IEnumerable<(string JsonPath, string AccountId)> GetAccountIds(string deploymentTargetTypeId, string version, StepPackageInputs inputs)
    {
        var paths = inputSchemaQuery.GetAccountReferencePaths(deploymentTargetTypeId, version, inputs);
        foreach (var path in paths)
        {
            if (inputs.GetTokenAt(path) is JValue value)
            {
                yield return (path, value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    
    public async Task ProcessDeploymentTargetAccountsInInputs(
        string deploymentTargetTypeId,
        string version,
        IImmutableVariableDictionary variables,
        Func<string, Task<AccountDetails>> accountDetailRetriever,
        Action<string, string, bool> setVariable,
        CancellationToken cancellationToken)
    {
        // The raw variable text must be a JSON object, otherwise JObject.Parse throws before
        // anything is changed.
        var inputsString = variables.GetRaw("Octopus.StepPackages.DeploymentTargetInputs");
        var inputs = new StepPackageInputs(JObject.Parse(inputsString));
        
        var paths = GetAccountIds(deploymentTargetTypeId, version, inputs);
        foreach (var (key, accountId) in paths)
        {
            var accountDetails = await accountDetailRetriever(accountId);
            // The account reference value at the path is replaced in place by an object parsed
            // from the serialized account details. The id has already been read, so the
            // replacement does not affect the lookup.
            inputs.GetTokenAt(key).Replace(JToken.Parse(StepPackagesSerialization.SerializeAccountDetails(accountDetails)));
        }
        // The variable is rewritten only after every account has been expanded, so a retriever
        // failure leaves the stored inputs as they were.
        setVariable("Octopus.StepPackages.DeploymentTargetInputs", StepPackagesSerialization.SerializeInputs((JObject)inputs.Value), false);
    }

    public void ProcessDeploymentTargetSensitiveValueInInputs(string deploymentTargetTypeId, string version, IImmutableVariableDictionary variables, Action<string, string, bool> setVariable, ILog log)
    {
        var inputsString = variables.GetRaw("Octopus.StepPackages.DeploymentTargetInputs");
        var inputs = new StepPackageInputs(JObject.Parse(inputsString));
        // Deployment target inputs only get sensitive-value flattening here. Package, Git source
        // and container references are contributed only for step executor inputs.
        FlattenSensitiveValues("Octopus.StepPackages.DeploymentTargetInputs", deploymentTargetTypeId, version, inputs, setVariable, log);
        setVariable("Octopus.StepPackages.DeploymentTargetInputs", StepPackagesSerialization.SerializeInputs((JObject)inputs.Value), false);
    }

    public void ProcessStepInputs(string stepId, string version, IImmutableVariableDictionary variables, Action<string, string, bool> setVariable, IPackageInformationRetriever packageInformationRetriever, ILog log)
    {
        var inputsString = variables.GetRaw("Octopus.StepPackages.StepExecutorInputs");
        var inputs = new StepPackageInputs(JObject.Parse(inputsString));
        // The transforms run in sequence on the same parsed inputs, and each one queries the
        // schema against the inputs as they stand at that point. The result is written once, at
        // the end.
        ContributePackageExtractionPath(stepId, version, inputs);
        FlattenSensitiveValues("Octopus.StepPackages.StepExecutorInputs", stepId, version, inputs, setVariable, log);
        ContributeContainerImageReferenceProperties(stepId, version, inputs, variables, packageInformationRetriever);
        var inputsStr = inputs.ToString();
        setVariable("Octopus.StepPackages.StepExecutorInputs", inputsStr, false);
    }
    
    public async Task ProcessStepAccountsInInputs(
        string stepId,
        string version,
        IImmutableVariableDictionary variables,
        Func<string, Task<AccountDetails>> accountDetailRetriever,
        Action<string, string, bool> setVariable,
        Action<string> handleSensitiveValues,
        CancellationToken cancellationToken)
    {
        var inputsString = variables.GetRaw("Octopus.StepPackages.StepExecutorInputs");
        var inputs = new StepPackageInputs(JObject.Parse(inputsString));
        
        var paths = GetAccountIds(stepId, version, inputs);
        foreach (var (key, accountId) in paths)
        {
            var accountDetails = await accountDetailRetriever(accountId);
            inputs.GetTokenAt(key).Replace(JToken.Parse(StepPackagesSerialization.SerializeAccountDetails(accountDetails)));
            // For each sensitive variable the account contributes, its value is passed to
            // handleSensitiveValues. Variables of other types are skipped.
            foreach (var sensitiveVariable in accountDetails.ContributeVariables().Where(v => v.Type == VariableType.Sensitive))
            {
                handleSensitiveValues(sensitiveVariable.Value);
            }
        }

        setVariable("Octopus.StepPackages.StepExecutorInputs", inputs.ToString(), false);
    }

    /// <summary>
    /// A non-string sensitive input is an object whose NewValue property holds the value. It is
    /// replaced by that string in the inputs and also set as its own variable, named by the inputs
    /// variable name plus the path, with the third argument true. For example, path "password" in
    /// step inputs produces the variable "Octopus.StepPackages.StepExecutorInputs.password".
    /// </summary>
    private void FlattenSensitiveValues(string inputsVariableName, string stepId, string version, StepPackageInputs inputs, Action<string, string, bool> setVariable, ILog log)
    {
        var paths = inputSchemaQuery.GetSensitiveValuePaths(stepId, version, inputs).ToArray();
        // ToArray makes the emptiness check and the loop share a single enumeration of the schema
        // paths.
        if (!paths.Any())
        {
            log.Verbose($"No sensitive values found for step {stepId} version {version}");
            return;
        }

        foreach (var path in paths)
        {
            log.Verbose($"Evaluating sensitive value at {path} for step {stepId} version {version}");
            var sensitiveValue = inputs.GetTokenAt(path);
            if (sensitiveValue == null)
            {
                log.Verbose($"Sensitive value at {path} for step {stepId} version {version} is not defined, skipping");
                continue;
            }
                        
            // A string token is bound to a variable and is left unchanged.
            if (sensitiveValue.Type == JTokenType.String)
            {
                log.Verbose($"Sensitive value at {path} for step {stepId} version {version} is bound to a variable, skipping");
                continue;
            }

            log.Verbose($"Flattening sensitive value at {path} for step {stepId} version {version}");
            var newValue = sensitiveValue["NewValue"].ToString();
            
            // An empty or whitespace NewValue is only logged. It is still written into the inputs
            // and set as a variable.
            if (string.IsNullOrWhiteSpace(newValue))
            {
                log.Verbose($"Sensitive value has value of {sensitiveValue}.");
                log.Verbose($"Value of sensitive value NewValue at {path} for step {stepId} version {version} is empty. We do not expect this to happen.");
            }

            sensitiveValue.Replace(JToken.FromObject(newValue));
            setVariable($"{inputsVariableName}.{path}", newValue, true);
        }
    }

    /// <summary>
    /// Package and Git source references are handled the same way. The referenceId of each
    /// reference object selects the extracted-path special variable for that reference. The object
    /// is then replaced by an action reference token that wraps that variable name in #{...}
    /// substitution syntax.
    /// </summary>
    private void ContributePackageExtractionPath(string stepId, string version, StepPackageInputs inputs)
    {
        var packageReferencePaths = inputSchemaQuery.GetPackageReferencePaths(stepId, version, inputs).ToList();
        packageReferencePaths.AddRange(inputSchemaQuery.GetGitSourceReferencePaths(stepId, version, inputs));
        foreach (var packageReferencePath in packageReferencePaths)
        {
            // Blank paths and paths with no token in the inputs are skipped rather than treated as
            // errors.
            if (string.IsNullOrWhiteSpace(packageReferencePath)) continue;
            var packageReferenceToken = inputs.GetTokenAt(packageReferencePath);
            if (packageReferenceToken == null) continue;

            var referenceId = packageReferenceToken["referenceId"].ToString();
            var extractedPath = SpecialVariables.Action.Packages.ExtractedPath(referenceId);
            var refToken = new ActionReferenceToken("#{" + extractedPath + "}");
            packageReferenceToken.Replace(JObject.FromObject(refToken));
        }
    }

    /// <summary>
    /// Replaces each container image reference object with a container description. The description
    /// is built from the object's imageName plus the Registry and Version that the package
    /// information retriever reports for its referenceId.
    /// </summary>
    private void ContributeContainerImageReferenceProperties(string stepId, string version, StepPackageInputs inputs, IImmutableVariableDictionary variables, IPackageInformationRetriever packageInformationRetriever)
    {
        var containerImageReferencePaths = inputSchemaQuery.GetContainerImageReferencePaths(stepId, version, inputs);
        foreach (var containerImageReferencePath in containerImageReferencePaths)
        {
            if (string.IsNullOrWhiteSpace(containerImageReferencePath)) continue;
            var containerImageReferenceToken = inputs.GetTokenAt(containerImageReferencePath);
            if (containerImageReferenceToken == null) continue;

            var imageName = containerImageReferenceToken["imageName"].ToString();
            var referenceId = containerImageReferenceToken["referenceId"].ToString();

            var registry = packageInformationRetriever.GetValue(referenceId, "Registry");
            var version2 = packageInformationRetriever.GetValue(referenceId, "Version");

            var container = new DeploymentActionContainer(imageName, version2, new ActionContainerFeedToken(registry));

            containerImageReferenceToken.Replace(JObject.FromObject(container));
        }
    }
}
