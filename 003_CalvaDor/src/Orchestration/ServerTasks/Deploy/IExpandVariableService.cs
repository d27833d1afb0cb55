/*
 * Loads and validates the documents that variables of the given types refer to. It draws on the
 * project, library, tenant and machine variable collections together with the project, process,
 * environment, channel and tenant. Two overloads differ only in the environment type: one takes a
 * stored environment base and the other an executions-V2 execution environment. A third method
 * loads platform hub accounts from a read-only document store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExpandVariableService
{
    /// <summary>
    /// T must be a class implementing the id, environment-limit and name interfaces. The optional
    /// errorFactory turns a string into the exception to raise.
    /// </summary>
    ICollection<T> LoadAndValidateExpandVariable<T>(string singleName, string pluralName,
        IReadOnlyList<VariableType> variableTypes, IReadQueryExecutor transaction,
        VariableCollection projectVariables, VariableCollection libraryVariables,
        VariableCollection tenantVariables, VariableCollection machineVariables,
        Project project, IProcess process, DeploymentEnvironmentBase environment, Channel channel, Tenant tenant,
        ITenantTagTester tenantTagTester,
        Func<string, Exception> errorFactory = null)
        where T : class, IId, ILimitedToEnvironment, INamed;

    ICollection<T> LoadAndValidateExpandVariable<T>(string singleName, string pluralName,
        IReadOnlyList<VariableType> variableTypes, IReadQueryExecutor transaction,
        VariableCollection projectVariables, VariableCollection libraryVariables,
        VariableCollection tenantVariables, VariableCollection machineVariables,
        Project project, IProcess process, ExecutionsV2.Model.ExecutionEnvironments.ExecutionEnvironment environment,
        Channel channel, Tenant tenant,
        ITenantTagTester tenantTagTester,
        Func<string, Exception> errorFactory = null)
        where T : class, IId, ILimitedToEnvironment, INamed;

    /// <summary>
    /// Unlike the overloads above, this method is asynchronous, reads three template variable
    /// collections and takes a cancellation token.
    /// </summary>
    Task<ICollection<PlatformHubAccount>> LoadPlatformHubAccounts(DeploymentEnvironmentBase environment,
        VariableCollection processTemplateVariables,
        VariableCollection projectTemplateVariables, VariableCollection projectTemplateParameterValues,
        IReadOnlyList<VariableType> variableTypes,
        IReadOnlyDocumentStore<PlatformHubAccount,string> platformHubAccountDocumentStore,
        CancellationToken cancellationToken);
}
