/*
 * Processes step and deployment target inputs against an immutable variable dictionary. Results
 * are written back through the setVariable callback. Each call is keyed by a step or target type
 * id and a version. Account details and package information arrive through retriever arguments.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Diagnostics;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageInputProcessor
    {
        /// <summary>
        /// Returns pairs of a JSON path within the inputs and the account id found at that path,
        /// for a given deployment target type and version.
        /// </summary>
        IEnumerable<(string JsonPath, string AccountId)> GetAccountIds(string deploymentTargetTypeId, string version, StepPackageInputs inputs);
        /// <summary>
        /// Package references are resolved through the given IPackageInformationRetriever, and
        /// messages go to the given ILog.
        /// </summary>
        void ProcessStepInputs(string stepId, string version, IImmutableVariableDictionary variables, Action<string, string, bool> setVariable, IPackageInformationRetriever packageInformationRetriever, ILog log);
        /// <summary>
        /// This retriever returns non-null AccountDetails, unlike the step variant below, whose
        /// retriever may return null.
        /// </summary>
        Task ProcessDeploymentTargetAccountsInInputs(string deploymentTargetTypeId, string version, IImmutableVariableDictionary variables, Func<string, Task<AccountDetails>> accountDetailRetriever, Action<string, string, bool> setVariable, CancellationToken cancellationToken);
        void ProcessDeploymentTargetSensitiveValueInInputs(string deploymentTargetTypeId, string version, IImmutableVariableDictionary variables, Action<string, string, bool> setVariable, ILog log);

        /// <summary>
        /// Process inputs in JSON documents for account-type inputs for a given account type (e.g. certificate, usernamePassword)
        /// </summary>
        Task ProcessStepAccountsInInputs(string stepTypeId, string version, IImmutableVariableDictionary variables, Func<string, Task<AccountDetails?>> accountDetailRetriever, Action<string, string, bool> setVariable, Action<string> handleSensitiveValues, CancellationToken cancellationToken);
    }
}
