/*
 * Resolves variables whose values are entity IDs into the loaded entities and checks them before a
 * deployment goes ahead. Scope values from the project, environment, channel, tenant and process
 * are collected into a scope, and the merged variable collections are filtered by type and sliced
 * to that scope. The remaining literal values are then looked up as IDs and checked, in order, for
 * missing entities, environment scoping and tenant scoping. Each check throws through the error
 * factory on its first failure. A separate method does the same lookup for platform hub accounts
 * from a document store, checking only that they exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using Octopus.Variables;
using IReadQueryExecutor = Octopus.Core.RelationalStorage.IReadQueryExecutor;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Stateless apart from the injected tag tester factory, so one instance can serve many calls.
    /// </summary>
    public class ExpandVariableService : IExpandVariableService
    {
        /// <summary>
        /// Used both when slicing variables by scope and when testing whether an element applies to
        /// the tenant.
        /// </summary>
        readonly BaseTagTesterFactory tagTesterFactory;

        public ExpandVariableService(BaseTagTesterFactory tagTesterFactory)
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        ///     Loads and expands variables pointing to any type of entity that is scoped by environment, including spaces and
        ///     certificates.
        /// </summary>
        /// <param name="singleName">For example "space", "account" or "certificate".</param>
        /// <param name="pluralName">For example "entities", "accounts" or "certificates".</param>
        /// <param name="variableTypes">The variable types to query for.</param>
        /// <param name="transaction">The current database transaction.</param>
        /// <param name="projectVariables">Variables from the Project.</param>
        /// <param name="libraryVariables">Variables from the Library.</param>
        /// <param name="tenantVariables">Variables from the Tenant.</param>
        /// <param name="machineVariables">Variables from the Machine.</param>
        /// <param name="project">The <see cref="Project" />.</param>
        /// <param name="process">The <see cref="IProcess" /> that has the entities.</param>
        /// <param name="environment">The <see cref="DeploymentEnvironment" />.</param>
        /// <param name="channel">The <see cref="Channel" />.</param>
        /// <param name="tenant">The <see cref="Tenant" />.</param>
        /// <param name="tenantTagTester">The <see cref="ITenantTagTester" />.</param>
        /// <param name="errorFactory">An error factory to create tr return environment scoping errors..</param>
        /// <typeparam name="T">
        ///     The type of model entity that is loaded, for example <see cref="Space", /> <see cref="Certificate"
        ///     /> or
        ///     <see cref="AccountResource" />.
        /// </typeparam>
        /// <returns>The entities.</returns>
        public ICollection<T> LoadAndValidateExpandVariable<T>(
            string singleName,
            string pluralName,
            IReadOnlyList<VariableType> variableTypes,
            IReadQueryExecutor transaction,
            VariableCollection? projectVariables,
            VariableCollection? libraryVariables,
            VariableCollection? tenantVariables,
            VariableCollection? machineVariables,
            Project project,
            IProcess process,
            DeploymentEnvironmentBase? environment,
            Channel channel,
            Tenant tenant,
            ITenantTagTester tenantTagTester,
            Func<string, Exception>? errorFactory = null)
            where T : class, IId, ILimitedToEnvironment, INamed
        {
            // A null environment stays null, so the overload below adds no environment scope and
            // treats every environment-restricted element as out of scope.
            var executionEnvironment = environment == null
                ? null
                : ExecutionEnvironmentMapper.Map(environment);

            // All work happens in the ExecutionEnvironment overload; this one only converts the
            // environment type.
            return LoadAndValidateExpandVariable<T>(
                singleName,
                pluralName,
                variableTypes,
                transaction,
                projectVariables,
                libraryVariables,
                tenantVariables,
                machineVariables,
                project,
                process,
                executionEnvironment,
                channel,
                tenant,
                tenantTagTester,
                errorFactory);
        }

        /// <summary>
        ///     Loads and expands variables pointing to any type of entity that is scoped by environment, including spaces and
        ///     certificates.
        /// </summary>
        /// <param name="singleName">For example "space", "account" or "certificate".</param>
        /// <param name="pluralName">For example "entities", "accounts" or "certificates".</param>
        /// <param name="variableTypes">The variable types to query for.</param>
        /// <param name="transaction">The current database transaction.</param>
        /// <param name="projectVariables">Variables from the Project.</param>
        /// <param name="libraryVariables">Variables from the Library.</param>
        /// <param name="tenantVariables">Variables from the Tenant.</param>
        /// <param name="machineVariables">Variables from the Machine.</param>
        /// <param name="project">The <see cref="Project" />.</param>
        /// <param name="process">The <see cref="IProcess" /> that has the entities.</param>
        /// <param name="environment">The <see cref="ExecutionEnvironment" />.</param>
        /// <param name="channel">The <see cref="Channel" />.</param>
        /// <param name="tenant">The <see cref="Tenant" />.</param>
        /// <param name="tenantTagTester">The <see cref="ITenantTagTester" />.</param>
        /// <param name="errorFactory">An error factory to create tr return environment scoping errors..</param>
        /// <typeparam name="T">
        ///     The type of model entity that is loaded, for example <see cref="Space", /> <see cref="Certificate"
        ///     /> or
        ///     <see cref="AccountResource" />.
        /// </typeparam>
        /// <returns>The entities.</returns>
        public ICollection<T> LoadAndValidateExpandVariable<T>(
            string singleName,
            string pluralName,
            IReadOnlyList<VariableType> variableTypes,
            IReadQueryExecutor transaction,
            VariableCollection? projectVariables,
            VariableCollection? libraryVariables,
            VariableCollection? tenantVariables,
            VariableCollection? machineVariables,
            Project project,
            IProcess process,
            ExecutionEnvironment? environment,
            Channel channel,
            Tenant tenant,
            ITenantTagTester tenantTagTester,
            Func<string, Exception>? errorFactory = null)
            where T : class, IId, ILimitedToEnvironment, INamed
        {
            // Callers that pass no factory get a DeploymentCreationFailedException for every
            // validation failure below.
            errorFactory ??= error => new DeploymentCreationFailedException(error, true);

            // Passing false ignores any user overrides of the culture, so "certificate" always
            // becomes "Certificate" in the untenanted error messages.
            var titleCaseInfo = new CultureInfo("en-US", false).TextInfo; // We just need en-US for ToTitleCase

            // Only fields whose source object is non-null get a value, so absent inputs simply
            // leave that dimension unscoped when slicing.
            var variableScope = new ScopeSpecificationBuilder();

            if (project != null)
            {
                variableScope[ScopeField.ProjectId] = project.Id;
                // A project counts as a template only when its template slug is non-empty; a null
                // ProjectTemplateDetails or empty slug adds neither template field.
                if (!string.IsNullOrEmpty(project.ProjectTemplateDetails?.Slug.Value))
                {
                    variableScope[ScopeField.IsProjectTemplate] = "True";
                    variableScope[ScopeField.ProjectTemplateSlug] = project.ProjectTemplateDetails!.Slug.Value;
                }
            }

            if (environment != null)
            {
                variableScope[ScopeField.EnvironmentId] = environment.Id.Value;

                if (environment.ParentEnvironmentId != null)
                {
                    // Replaces the plain ID set just above with a value carrying both the
                    // environment and its parent, so a child environment is scoped together with
                    // its parent.
                    variableScope[ScopeField.EnvironmentId] = new ScopeValue(environment.Id.Value, environment.ParentEnvironmentId.Value);
                }
            }

            if (channel != null)
            {
                variableScope[ScopeField.ChannelId] = channel.Id;
            }

            if (tenant != null)
            {
                variableScope[ScopeField.TenantId] = tenant.Id;
                // The tenant's tags go into the scope as one multi-valued entry, letting
                // tag-scoped variables match.
                variableScope[ScopeField.TenantTag] = new ScopeValue(tenant.GetTenantTags());
            }

            if (process != null)
            {
                variableScope[ScopeField.ProcessOwnerId] = process.OwnerId;
            }

            // The lookup serves only as a set for the Contains test below; duplicate types in the
            // input make no difference.
            var variableTypeLookup = variableTypes.ToLookup(x => x);

            var variables = new List<VariableDeclaration>();

            // Collections are merged in project, library, tenant, machine order, and any of them
            // may be null and is then skipped.
            if (projectVariables != null)
                variables.AddRangeUnique(projectVariables);
            if (libraryVariables != null)
                variables.AddRangeUnique(libraryVariables);
            if (tenantVariables != null)
                variables.AddRangeUnique(tenantVariables);
            if (machineVariables != null)
                variables.AddRangeUnique(machineVariables);

            // Only variables of the requested types remain, for example account-typed variables
            // when loading accounts.
            var elementVariables = new VariableCollection(variables.Where(v => variableTypeLookup.Contains(v.Type)).ToList());

            // Slicing keeps only the variables that apply to the scope built above, so values
            // scoped to other environments or tenants are never loaded or validated.
            elementVariables = elementVariables.Slice(
                new ScopeScenario(variableScope), tagTesterFactory);

            // Null values and values that still contain an Octostache expression are skipped,
            // because they are not literal IDs that can be looked up.
            var elementVariableValues = elementVariables
                .Where(
                    v => v.Value != null &&
                         !v.Value.ContainsAnOctostacheExpression())
                .Select(v => v.Value)
                .Distinct()
                .ToList()!;

            // Only elements whose ID matches one of the collected values are loaded; an empty
            // value list yields an empty result and no errors.
            var allElements = transaction.Query<T>()
                .Where(x => elementVariableValues.Contains(x.Id))
                .ToList();

            // The comparison ignores case, so a value "Accounts-1" is not reported missing when
            // the stored ID is "accounts-1".
            var idsOfElementsNotFound = elementVariableValues
                .Except(allElements.Select(e => e.Id), StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Missing IDs are reported before any scoping check, so scoping errors are only raised
            // when every referenced element exists.
            if (idsOfElementsNotFound.Any())
            {
                var elementIdToVariableValue = idsOfElementsNotFound
                    .ToDictionary(elementId => elementVariables.First(v => v.Value == elementId).Id,
                        elementId => elementVariables.First(v => v.Value == elementId).Name);

                // One missing element produces the singular message; two or more list all keys and
                // variable names joined with commas.
                throw errorFactory(elementIdToVariableValue.Count == 1 
                    ? $"Could not find {singleName} with ID '{elementIdToVariableValue.Single().Key}'"
                      + $", which is the value of variable '{elementIdToVariableValue.Single().Value}'."
                      + $" Perhaps the {singleName} has been deleted?"
                    : $"Could not find {pluralName} with IDs '{string.Join(", ", elementIdToVariableValue.Keys)}'"
                      + $", which are the values of variables '{string.Join(", ", elementIdToVariableValue.Values)}'"
                      + $". Perhaps these {pluralName} have been deleted?");
            }

            (string Id, string Name) ToIdAndName(T element) => (element.Id, element.Name);
            // Elements with no environment IDs are unrestricted and pass; a restricted element
            // passes only if it lists the environment or its parent. Example: environment "Env-2"
            // with parent "Env-1" accepts an element scoped to ["Env-1"].
            var elementsNotScopedToEnvironment = allElements
                .Where(element => element.EnvironmentIds.Any())
                .Where(element => environment == null || !element.EnvironmentIds.Contains(environment.Id) && (environment.ParentEnvironmentId == null || !element.EnvironmentIds.Contains(environment.ParentEnvironmentId)))
                .Select(ToIdAndName)
                .ToList();
            // The message names the variables whose values point at the failing elements, so a
            // maintainer can trace the element back to its variable.
            if (elementsNotScopedToEnvironment.Any())
            {
                throw errorFactory(elementsNotScopedToEnvironment.Count == 1
                    ? $"The variable value for '{elementVariables.First(cert => cert.Value == elementsNotScopedToEnvironment.Single().Id).Name}' is not scoped to environment '{environment?.Name ?? "<unknown>"}'. To fix this, scope {singleName} '{elementsNotScopedToEnvironment.Single().Name}' to the environment, select a different {singleName} already scoped to the environment, or adjust the variable's environment restrictions."
                    : $"The variable values for {string.Join(", ", elementVariables.Where(v => elementsNotScopedToEnvironment.Select(y => y.Id).Contains(v.Value)).Select(x => "'" + x.Name + "'"))} are not scoped to environment '{environment?.Name ?? "<unknown>"}'. To fix this, scope {pluralName} {string.Join(", ", elementsNotScopedToEnvironment.Select(x => "'" + x.Name + "'"))} to the environment, select a different {pluralName} already scoped to the environment, or adjust the variables' environment restrictions.");
            }

            // The tenant check only runs when a tenant is given; otherwise the result is an empty
            // array and this step is skipped.
            var elementsNotCorrectlyScopedForTenant = tenant != null
                ? allElements
                    .Where(element =>
                    {
                        // Only SpaceAccount and Certificate elements can be checked; any other
                        // element type raises InvalidOperationException as soon as a tenant is
                        // supplied.
                        return element switch
                        {
                            SpaceAccount a => !TenantedDeployment.AppliesToTenants(a, new[] { TenantMapper.Map(tenant) }, tagTesterFactory),
                            Certificate c => !TenantedDeployment.AppliesToTenants(c, new[] { TenantMapper.Map(tenant) }, tagTesterFactory),
                            _ => throw new InvalidOperationException("Unexpected element type " + typeof(T).Name)
                        };
                    })
                    .Select(ToIdAndName).ToArray()
                : Array.Empty<(string Id, string Name)>();
            // An element fails here when it does not apply to the mapped tenant under its
            // tenanted-deployment settings.
            if (elementsNotCorrectlyScopedForTenant.Any())
            {
                if (tenant == null)
                {
                    throw errorFactory(elementsNotCorrectlyScopedForTenant.Length == 1
                        ? $"{titleCaseInfo.ToTitleCase(singleName)} '{elementsNotCorrectlyScopedForTenant.Single().Name}' cannot be used for untenanted deployments of {project?.Name ?? "<unknown>"}. It is referenced by variable '{elementVariables.First(cert => cert.Value == elementsNotCorrectlyScopedForTenant.Single().Id).Name}'. Either modify the 'Tenanted deployments' configuration for the {singleName}, or create a new {singleName} for untenanted deployments."
                        : $"{titleCaseInfo.ToTitleCase(pluralName)} {string.Join(", ", elementsNotCorrectlyScopedForTenant.Select(x => "'" + x.Name + "'"))} cannot be used for untenanted deployments of {project?.Name ?? "<unknown>"}. They are referenced by variables {string.Join(", ", elementVariables.Where(x => elementsNotCorrectlyScopedForTenant.Select(y => y.Id).Contains(x.Id)).Select(x => "'" + x.Name + "'"))}.  Either modify the 'Tenanted deployments' configuration for the {pluralName} or create new {pluralName} for untenanted deployments.");
                }

                // The tenant's name leads the message, and the referencing variables are found by
                // matching their values to the failing element IDs.
                throw errorFactory(elementsNotCorrectlyScopedForTenant.Length == 1
                    ? $"{tenant.Name} is not authorized to use {singleName} '{elementsNotCorrectlyScopedForTenant.Single().Name}'.  It is referenced by variable '{elementVariables.First(cert => cert.Value == elementsNotCorrectlyScopedForTenant.Single().Id).Name}'."
                    : $"{tenant.Name} is not authorized to use {pluralName} {string.Join(", ", elementsNotCorrectlyScopedForTenant.Select(x => "'" + x.Name + "'"))}.  They are referenced by variables {string.Join(", ", elementVariables.Where(x => elementsNotCorrectlyScopedForTenant.Select(y => y.Id).Contains(x.Value)).Select(x => "'" + x.Name + "'"))}.");
            }

            // Reaching here means every referenced element exists and passed the environment and
            // tenant checks.
            return allElements;
        }

        /// <summary>
        ///     Loads platform hub accounts
        /// </summary>
        /// <param name="processTemplateVariables">Variables from the Process Template.</param>
        /// <param name="projectTemplateVariables">Variables from the Project Template.</param>
        /// <param name="projectTemplateParameterValues">Variables from the Project Template Parameter Values.</param>
        /// <param name="variableTypes">The variable types to query for.</param>
        /// <param name="environment">The <see cref="DeploymentEnvironment" />.</param>
        /// <param name="platformHubAccountDocumentStore">The document store holding the platform hub accounts.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
        /// <returns>The entities.</returns>
        public async Task<ICollection<PlatformHubAccount>> LoadPlatformHubAccounts(
            DeploymentEnvironmentBase? environment,
            VariableCollection? processTemplateVariables,
            VariableCollection? projectTemplateVariables,
            VariableCollection? projectTemplateParameterValues,
            IReadOnlyList<VariableType> variableTypes,
            IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
            CancellationToken cancellationToken)
        {
            // Only the environment ID is scoped here; unlike the method above, no parent
            // environment, project, channel or tenant values are added.
            var variableScope = new ScopeSpecificationBuilder();

            if (environment != null)
            {
                variableScope[ScopeField.EnvironmentId] = environment.Id;
            }
            
            // Used only for its Contains test, to keep variables of the requested types.
            var accountTypeLookup = variableTypes.ToLookup(x => x);

            var variables = new List<VariableDeclaration>();
            // Process template, project template and parameter value collections are appended in
            // that order, and null collections are skipped.
            if (processTemplateVariables != null)
                variables.AddRange(processTemplateVariables);
            if (projectTemplateVariables != null)
                variables.AddRange(projectTemplateVariables);
            if (projectTemplateParameterValues != null)
                variables.AddRange(projectTemplateParameterValues);

            var accountVariables = new VariableCollection(
                variables.Where(v => accountTypeLookup.Contains(v.Type)).ToList());

            // Slicing narrows the variables to those that apply to the environment scope, or to
            // unscoped ones when no environment is given.
            accountVariables = accountVariables.Slice(
                new ScopeScenario(variableScope), tagTesterFactory);

            // The distinct variable values are the account IDs to fetch.
            List<string> accountIds = accountVariables
                .Select(v => v.Value)
                .Distinct()
                .ToList();

            // The read runs with all permissions, using the given justification string, so
            // consumers of process templates can load these accounts without PlatformHubView.
            var allAccounts = 
                await platformHubAccountDocumentStore
                    .AsUserWithAllPermissions(
                        "Process template consumers don't require PlatformHubView"
                    )
                    .TryGetManyAsync(accountIds, cancellationToken);

            // Requested IDs absent from the fetched accounts, compared ignoring case, are treated
            // as not found.
            var idsOfAccountsNotFound = accountIds
                .Except(allAccounts.Select(e => e.Id), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Failures here always throw DeploymentCreationFailedException directly; this method
            // takes no error factory.
            if (idsOfAccountsNotFound.Any())
            {
                var accountIdToVariableValue = idsOfAccountsNotFound
                    .ToDictionary(elementId => accountVariables.First(v => v.Value == elementId).Id,
                        elementId => accountVariables.First(v => v.Value == elementId).Name);

                // One missing account gives the singular message; more give a comma-joined list of
                // IDs and variable names.
                throw new DeploymentCreationFailedException(accountIdToVariableValue.Count == 1
                    ? $"Could not find platform hub account with ID '{accountIdToVariableValue.Single().Key}'"
                      + $", which is the value of variable '{accountIdToVariableValue.Single().Value}'. Perhaps the platform hub account has been deleted?"
                    : $"Could not find platform hub accounts with IDs '{string.Join(", ", accountIdToVariableValue.Keys)}'"
                      + $", which are the values of variables '{string.Join(", ", accountIdToVariableValue.Values)}'. Perhaps these platform hub accounts have been deleted?",
                    true);
            }

            // Copies the fetched accounts into a list to satisfy the ICollection return type.
            return allAccounts.ToList();
        }
    }
}
