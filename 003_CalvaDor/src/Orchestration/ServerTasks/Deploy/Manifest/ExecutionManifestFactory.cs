/*
 * Builds the variable collection that a deployment or runbook-style execution carries, by running
 * a fixed sequence of collectors over one accumulating VariableCollection. The generic abstract
 * base holds the shared pipeline, and subclasses supply the execution-specific, historical,
 * skip-behaviour and link variables through the abstract hooks. Order matters: user variables are
 * added before deprecated names are corrected, archive limits are forced after all user values so
 * they overwrite them, typed variables are expanded before typed template parameters, and
 * feature-toggle variables come last. A lighter path fills the same kind of collection for a
 * preview that has no execution, snapshot, task or expanders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.Orchestration.Logging;
using CalvaDor.ScriptFunctionContribution;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning.Octopus;
using Serilog;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    /// <summary>
    /// TExecution is the run being built and is keyed by TKey, and TSnapshot is the content it runs
    /// against; the abstract members near the end are the only parts that differ per execution
    /// kind.
    /// </summary>
    public abstract class ExecutionManifestFactory<TExecution, TKey, TSnapshot>
        where TExecution : class, IExecution<TKey>
        where TSnapshot : class, ISnapshot
    {
        readonly Serilog.ILogger logger;
        readonly IServerConfigurationStore serverConfigurationStore;
        readonly IControlTypeRegistry controlTypeRegistry;
        /// <summary>
        /// Used only when deprecated variable names are corrected in the two collection paths.
        /// </summary>
        readonly SpecialVariableCollector specialVariableCollector;
        readonly IScriptFunctionRegistrationsContributor scriptFunctionRegistrationsContributor;
        /// <summary>
        /// Supplies the two numeric archive limits that are forced into every full collection.
        /// </summary>
        readonly IArchiveLimitConfigurationStore archiveLimitConfigurationStore;
        readonly IConfiguredFeatureToggleProvider configuredFeatureToggleProvider;
        /// <summary>
        /// Called only when featureTogglesFeatureToggle is enabled, to produce the client
        /// identifier variable.
        /// </summary>
        readonly IFeatureToggleClientIdentifierCreator featureToggleClientIdentifierCreator;
        readonly FeatureTogglesFeatureToggle featureTogglesFeatureToggle;
        /// <summary>
        /// Loads process template versions for actions that came from process template steps, so
        /// their parameters can be expanded.
        /// </summary>
        readonly IProcessTemplateVersionLoader processTemplateVersionLoader;
        readonly UseUniquePowerShellCachePathFeatureToggle useUniquePowerShellCachePathFeatureToggle;

        /// <summary>
        /// Stores each dependency as given; none of them is called here, so construction does no
        /// I/O.
        /// </summary>
        protected ExecutionManifestFactory(
            Serilog.ILogger logger,
            IServerConfigurationStore serverConfigurationStore,
            IControlTypeRegistry controlTypeRegistry,
            SpecialVariableCollector specialVariableCollector,
            IScriptFunctionRegistrationsContributor scriptFunctionRegistrationsContributor,
            IArchiveLimitConfigurationStore archiveLimitConfigurationStore,
            IConfiguredFeatureToggleProvider configuredFeatureToggleProvider,
            IFeatureToggleClientIdentifierCreator featureToggleClientIdentifierCreator,
            FeatureTogglesFeatureToggle featureTogglesFeatureToggle,
            IProcessTemplateVersionLoader processTemplateVersionLoader,
            UseUniquePowerShellCachePathFeatureToggle useUniquePowerShellCachePathFeatureToggle
        )
        {
            this.logger = logger;
            this.serverConfigurationStore = serverConfigurationStore;
            this.controlTypeRegistry = controlTypeRegistry;
            this.specialVariableCollector = specialVariableCollector;
            this.scriptFunctionRegistrationsContributor = scriptFunctionRegistrationsContributor;
            this.archiveLimitConfigurationStore = archiveLimitConfigurationStore;
            this.configuredFeatureToggleProvider = configuredFeatureToggleProvider;
            this.featureToggleClientIdentifierCreator = featureToggleClientIdentifierCreator;
            this.featureTogglesFeatureToggle = featureTogglesFeatureToggle;
            this.processTemplateVersionLoader = processTemplateVersionLoader;
            this.useUniquePowerShellCachePathFeatureToggle = useUniquePowerShellCachePathFeatureToggle;
        }

        /// <summary>
        /// Builds a new collection for a real execution. Each collector appends to the same
        /// accumulator, so later steps can see and rely on earlier ones: the deprecated-name
        /// correction sees user variables, and template expansion slices everything gathered so
        /// far. Nullable inputs (runbook, tenant, template variable sets, previous snapshot) mark
        /// parts that may be absent for a given execution.
        /// </summary>
        protected async Task<VariableCollection> CollectVariablesCommonToDeploymentAndRunbookRunCreation(
            string[] listenPrefixes,
            TExecution execution,
            Project project,
            Runbook? runbook,
            IProcess process,
            DeploymentEnvironmentBase environment,
            TSnapshot snapshot,
            Channel channel,
            ServerTask task,
            Server.MessageContracts.RetentionPeriod tentacleRetentionPeriod,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables,
            VariableCollection? processTemplateVariables,
            VariableCollection? projectTemplateVariables,
            VariableCollection? projectTemplateParameterValues,
            TSnapshot? previousSnapshot,
            TSnapshot previousSnapshotForEnvironment,
            TExecution previousSuccessfulEnvironmentExecution,
            TSnapshot currentSnapshotForEnvironment,
            Tenant? tenant,
            Space space,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            ICollection<Certificate> certificates,
            ICollection<SpaceAccount> accounts,
            ICollection<PlatformHubAccount> platformHubAccounts,
            TagTesterFactory tagTesterFactory,
            PowerShellEdition? globalDefaultPowerShellEdition,
            CancellationToken cancellationToken)
        {
            // Collect here variables that can be used in step properties values like action.Calamari.ProgramArguments
            var resultAccumulator = new VariableCollection();

            CollectAgentVariables(resultAccumulator);
            // Adds the single variable the script function contributor returns; the preview path
            // leaves this out.
            CollectScriptFunctionVariable(resultAccumulator);
            VariableCollectionUtilities.CollectEntityContributionVariables(
                resultAccumulator,
                execution,
                project,
                runbook,
                projectGroup,
                environment,
                snapshot,
                task,
                channel,
                space);
            VariableCollectionUtilities.CollectTagSetVariables(
                tagNameMapper,
                resultAccumulator,
                tenant,
                environment,
                project);
            // The tenant block is skipped when tenant is null, but tenantVariables are still
            // copied in either case.
            CollectTenantVariables(tenant, tagNameMapper, tenantVariables, resultAccumulator);
            // Needs the execution and snapshot for links, which is one reason the preview path
            // cannot call it.
            CollectWebLinkVariables(listenPrefixes, execution, project, snapshot, resultAccumulator);
            CollectDefaultPowerShellEditionVariable(resultAccumulator, globalDefaultPowerShellEdition, project);
            VariableCollectionUtilities
                .CollectStepVariables(project, snapshot, process, resultAccumulator, projectVariables, libraryVariables, tenantVariables);
            VariableCollectionUtilities.CollectInitiatorVariables(initiator, resultAccumulator);
            VariableCollectionUtilities.CollectRetentionPolicyVariables(resultAccumulator, tentacleRetentionPeriod, project.DiscreteChannelRelease);
            // Always adds the flag, as either "True" or "False".
            CollectGuidedFailureVariables(resultAccumulator, execution.UseGuidedFailure);
            CollectSkipBehaviourVariables(resultAccumulator, execution, snapshot);
            CollectDebugVariables(resultAccumulator, execution.DebugMode);
            VariableCollectionUtilities.CollectUserVariables(project, environment, projectVariables, libraryVariables, processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues, resultAccumulator, process, tagTesterFactory);
            // Left to the subclass because what counts as a previous run differs per execution
            // kind.
            CollectHistoricalVariables(previousSnapshot, previousSnapshotForEnvironment, previousSuccessfulEnvironmentExecution, currentSnapshotForEnvironment, resultAccumulator);
            VariableCollectionUtilities.CorrectDeprecatedVariables(resultAccumulator, specialVariableCollector);

            // Runs after CollectUserVariables and CorrectDeprecatedVariables so the enforced
            // limits replace any user-supplied values of the same names.
            EnforceArchiveLimitVariables(resultAccumulator);

            // Expand the variables in a specific order so that typed variables that rely on choice parameters work
            resultAccumulator.ExpandTypedVariables(AllExpandables(certificates, accounts, platformHubAccounts));
            // AllExpandables is called again here and builds a fresh array; both calls get the
            // same certificates and accounts.
            await ExpandTypedTemplateParameters(resultAccumulator, process, project, environment, tenant, actionTemplateVersionFinder, AllExpandables(certificates, accounts, platformHubAccounts), tagTesterFactory, cancellationToken);

            // Execution-specific variables are added after expansion, so the template-parameter
            // slices above never see them.
            CollectSpecificVariables(execution, resultAccumulator);
            // Feature-toggle variables go last and are not part of any slice used for expansion.
            await CollectFeatureToggleVariables(execution, resultAccumulator, snapshot, cancellationToken);

            return resultAccumulator;
        }

        /// <summary>
        /// Builds a reduced collection for previewing variables without an execution. Compared with
        /// the full path it leaves out script function, web link, PowerShell edition, retention,
        /// guided failure, skip, debug, historical, archive limit, specific and feature-toggle
        /// variables.
        /// </summary>
        protected async Task<VariableCollection> CollectForVariablePreview(
            Project project,
            Runbook? runbook,
            IProcess process,
            DeploymentEnvironmentBase environment,
            Channel channel,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables,
            Tenant? tenant,
            Space space,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            TagTesterFactory tagTesterFactory,
            CancellationToken cancellationToken)
        {
            // Collect here variables that can be used in step properties values like action.Calamari.ProgramArguments
            var variableAccumulator = new VariableCollection();

            CollectAgentVariables(variableAccumulator);
            VariableCollectionUtilities.CollectEntityContributionVariables(
                variableAccumulator,
                project,
                runbook,
                projectGroup,
                environment,
                channel,
                space);
            VariableCollectionUtilities.CollectTagSetVariables(
                tagNameMapper,
                variableAccumulator,
                tenant,
                environment,
                project);
            CollectTenantVariables(tenant, tagNameMapper, tenantVariables, variableAccumulator);
            
            // A null snapshot is passed because a preview has no snapshot to draw step values
            // from.
            VariableCollectionUtilities
                .CollectStepVariables(project, null, process, variableAccumulator, projectVariables, libraryVariables, tenantVariables);
            VariableCollectionUtilities.CollectInitiatorVariables(initiator, variableAccumulator);
            // The three new() arguments are empty collections standing in for process template
            // variables, project template variables and project template parameter values.
            VariableCollectionUtilities.CollectUserVariables(project, environment, projectVariables, libraryVariables, new(), new(), new(), variableAccumulator, process, tagTesterFactory);
            VariableCollectionUtilities.CorrectDeprecatedVariables(variableAccumulator, specialVariableCollector);

            // With an empty expander array no template parameter passes the filter, so nothing is
            // added; step-template actions are skipped early, but process template versions are
            // still loaded for actions from process template steps.
            await ExpandTypedTemplateParameters(variableAccumulator, process, project, environment, tenant, actionTemplateVersionFinder, [], tagTesterFactory, cancellationToken);

            return variableAccumulator;
        }

        void CollectScriptFunctionVariable(VariableCollection result)
        {
            result.Add(scriptFunctionRegistrationsContributor.GetVariable());
        }

        protected static void CollectAgentVariables(VariableCollection result)
        {
            // The doubled braces escape the interpolation, so the stored value is the literal
            // #{env:AgentProgramDirectoryPath} expression rather than a resolved path.
            result.Add(SpecialVariables.Agent.ProgramDirectoryPath, $"#{{env:AgentProgramDirectoryPath}}");
        }

        /// <summary>
        /// Merges all resource kinds into one list of expanders, certificates first, then accounts,
        /// then platform hub accounts. OfType drops any SpaceAccount that does not implement
        /// IExpandVariables, and Union removes duplicates by default equality.
        /// </summary>
        protected static IExpandVariables[] AllExpandables(IEnumerable<Certificate> certificates, IEnumerable<SpaceAccount> accounts,
            IEnumerable<PlatformHubAccount> platformHubAccounts)
        {
            return certificates.Union(accounts.OfType<IExpandVariables>()).Union(platformHubAccounts).ToArray();
        }

        /// <summary>
        /// A project edition takes priority over the global default. For example, a project with no
        /// edition and a global default yields the global value's string. When both are null no
        /// variable is added, so later steps see no edition at all.
        /// </summary>
        protected virtual void CollectDefaultPowerShellEditionVariable(VariableCollection result, PowerShellEdition? globalDefaultPowerShellEdition, Project project)
        {
            var projectDefaultPowerShellEdition = project.DefaultPowerShellEdition ?? globalDefaultPowerShellEdition;

            if (projectDefaultPowerShellEdition != null)
            {
                result.Add(SpecialVariables.Action.PowerShell.Edition, projectDefaultPowerShellEdition.ToString());
            }
        }

        /// <summary>
        /// Tenant identity variables are scoped to the tenant id, so they only apply when that
        /// tenant is in scope.
        /// </summary>
        protected static void CollectTenantVariables(Tenant? tenant, ICanonicalTagNameMapper tagNameMapper, VariableCollection tenantVariables, VariableCollection result)
        {
            if (tenant is not null)
            {
                // Tag ids the mapper cannot turn into a canonical name come back null and are
                // dropped, so two mapped tags and one unmapped tag give a value with two
                // comma-separated names.
                var tenantTags = tenant.GetTenantTags()
                    .Select(t => tagNameMapper.GetCanonicalTagNameFromTagId(t))
                    .WhereNotNull();
                var tenantScope = new ScopeSpecification(ScopeField.Tenant, tenant.Id);
                result.Add(SpecialVariables.Deployment.Tenant.Id, tenant.Id, scope: tenantScope);
                result.Add(SpecialVariables.Deployment.Tenant.Name, tenant.Name, scope: tenantScope);
                result.Add(SpecialVariables.Deployment.Tenant.Slug, tenant.Slug, scope: tenantScope);
                result.Add(SpecialVariables.Deployment.Tenant.Tags, string.Join(",", tenantTags), scope: tenantScope);
            }

            foreach (var tenantVariable in tenantVariables)
            {
                // Each tenant variable is copied with its User scope set to "True", which matches
                // the User value that CreateScope puts into every template-parameter slice.
                var tenantIdVariable = tenantVariable.DuplicateWithId(v => v.Scope[ScopeField.User] = new ScopeValue(bool.TrueString));
                result.Add(tenantIdVariable);
            }
        }

        /// <summary>
        /// Log turns on both variable-printing flags, and Debug turns on those plus the two
        /// PowerShell tracing flags. AddOrReplace swaps out any declaration already held under
        /// these names, unlike the plain Add used elsewhere.
        /// </summary>
        protected static void CollectDebugVariables(VariableCollection result, DebugMode debugMode)
        {
            if (debugMode == DebugMode.Log || debugMode == DebugMode.Debug)
            {
                result.AddOrReplace(new VariableDeclaration(SpecialVariables.PrintVariables, new PropertyValue(bool.TrueString)));
                result.AddOrReplace(new VariableDeclaration(SpecialVariables.PrintEvaluatedVariables, new PropertyValue(bool.TrueString)));
            }

            if (debugMode == DebugMode.Debug)
            {
                result.AddOrReplace(new VariableDeclaration("Octopus.Action.PowerShell.PSDebug.Trace", new PropertyValue(bool.TrueString)));
                result.AddOrReplace(new VariableDeclaration("Octopus.Action.PowerShell.DebugMode", new PropertyValue(bool.TrueString)));
            }
        }

        protected static void CollectGuidedFailureVariables(VariableCollection result, bool useGuidedFailure)
        {
            result.Add(SpecialVariables.UseGuidedFailure, useGuidedFailure.ToString());
        }

        void CollectWebLinkVariables(string[] listenPrefixes, TExecution execution, Project project, TSnapshot snapshot, VariableCollection result)
        {
            var baseUri = listenPrefixes.WhereNotNullOrWhiteSpace()
                .OrderBy(s => s.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) != -1 ? 1 : 0) // Less preferred: prefixes that are loopback
                .ThenBy(s => s.IndexOf("https:", StringComparison.OrdinalIgnoreCase) != 0 ? 1 : 0) // Least preferred: prefixes that are the not https
                .DefaultIfEmpty("http://localhost")
                .First() //grabbing first instead of last to preserve existing behavior
                .TrimEnd('/')
                .ToLowerInvariant()
                .Replace("localhost", Environment.MachineName);
            result.Add(SpecialVariables.Web.BaseUrl, baseUri);
            result.Add(SpecialVariables.Web.ServerUri, serverConfigurationStore.GetServerUri());
            // The execution and snapshot link declarations come from the subclass hooks.
            result.Add(GenerateExecutionLink(execution));
            result.Add(GenerateSnapshotLink(snapshot));
            // The project route resolves to a "~"-prefixed relative path, so RemoveTilde trims it
            // before storing.
            result.Add(SpecialVariables.Web.ProjectLink, RemoveTilde(UrlTemplate.Resolve(Route.Web.ForSpace(execution.SpaceId).Projects.Show, new { id = project.Id })));
        }

        /// <summary>
        /// Removes only the first character when it is "~", so "~/projects/x" becomes
        /// "/projects/x"; other paths are returned unchanged.
        /// </summary>
        protected static string RemoveTilde(string relativePath)
        {
            //relative URIs returned from Router.Resolve() always contain a potential link to the application root ("~/"),
            //which isn't useful or wanted here. This function removes it
            return relativePath.StartsWith("~") ? relativePath[1..] : relativePath;
        }

        /// <summary>
        /// Adds variables only one execution kind needs; it runs after typed expansion.
        /// </summary>
        protected abstract void CollectSpecificVariables(TExecution execution, VariableCollection result);

        /// <summary>
        /// Adds variables describing earlier snapshots and the last successful execution in the
        /// environment.
        /// </summary>
        protected abstract void CollectHistoricalVariables(TSnapshot previousSnapshot,
            TSnapshot previousSnapshotForEnvironment,
            TExecution previousSuccessfulEnvironmentExecution,
            TSnapshot currentSnapshotForEnvironment,
            VariableCollection result);

        /// <summary>
        /// Adds variables that record which steps or actions this execution skips.
        /// </summary>
        protected abstract void CollectSkipBehaviourVariables(VariableCollection result, TExecution execution, TSnapshot snapshot);

        /// <summary>
        /// Returns the declaration for the snapshot's web link, added alongside the other web
        /// variables.
        /// </summary>
        protected abstract VariableDeclaration GenerateSnapshotLink(TSnapshot snapshot);

        /// <summary>
        /// Returns the declaration for the execution's web link.
        /// </summary>
        protected abstract VariableDeclaration GenerateExecutionLink(TExecution execution);

        /// <summary>
        /// For each resolved action, makes up to three passes: its step template, its community
        /// template snapshot and its originating process template. Each pass adds a
        /// "{parameter}.Id" variable and the per-expander property variables, all scoped to that
        /// action's id, for every typed parameter the action actually sets.
        /// </summary>
        protected async Task ExpandTypedTemplateParameters(VariableCollection variables, IProcess process, Project project, DeploymentEnvironmentBase environment, Tenant? tenant, IActionTemplateVersionFinder actionTemplateVersionFinder, IExpandVariables[] variableExpanders, TagTesterFactory tagTesterFactory, CancellationToken cancellationToken)
        {
            // Describes the action as it would run so that slicing returns only the values visible
            // to it. User, ProcessTemplate and ProjectTemplate are set to "True" so variables
            // scoped to those fields are included. TenantTag is set only when the tenant has tags.
            static ScopeScenario CreateScope(DeploymentAction action, Project p, DeploymentEnvironmentBase e, Tenant? t)
            {
                var scope = new ScopeSpecificationBuilder
                {
                    { ScopeField.Action, new ScopeValue(action.Id) },
                    { ScopeField.Project, new ScopeValue(p.Id) },
                    { ScopeField.Environment, new ScopeValue(e.Id) },
                    { ScopeField.User, new ScopeValue("True") },
                    { ScopeField.ProcessTemplate, new ScopeValue("True") },
                    { ScopeField.ProjectTemplate, new ScopeValue("True") }
                };

                if (t is not null)
                {
                    scope[ScopeField.Tenant] = new ScopeValue(t.Id);
                    if (t.TenantTags.Any())
                    {
                        scope[ScopeField.TenantTag] = new ScopeValue(t.GetTenantTags());
                    }
                }

                return new ScopeScenario(scope);
            }

            // Slices the whole collection once per call and evaluates against that dictionary.
            // Variables it adds go into the full collection, not the slice, so they are not
            // visible to later parameters of the same call.
            void ExpandTypedVariables(DeploymentAction action, IEnumerable<ITemplateParameter> parameters, bool isCommunityTemplate = false)
            {
                var scope = CreateScope(action, project, environment, tenant);
                var variablesForSelector = variables.Slice(scope, tagTesterFactory);

                //this should really be processed in the order the parameters are defined (and where the parameter is a type that combines others - eg accounts/feeds - it should be expanded first)
                var dictionary = variablesForSelector.ToDictionary();

                //we only expand variables with a template type, it also needs to be supported by one of the expanders, and the variable must actually exist in the step
                foreach (var parameter in parameters
                             .Where(parameter => variableExpanders.Any(expander => expander.ExpandsVariableType(parameter.GetVariableType(controlTypeRegistry))) &&
                                                 action.Properties.ContainsKey(parameter.VariableName)))
                {
                    var parameterVariableName = parameter.VariableName;

                    // With project template details the property value is evaluated first, so a
                    // templated property resolves to its real value; otherwise the raw property
                    // text is used.
                    var variableValue = project.ProjectTemplateDetails != null
                        ? dictionary.Evaluate(action.Properties[parameterVariableName].Value) //use asp variable values to resolve templated versions of step properties
                        : action.Properties[parameterVariableName].Value;
                    // The resolved resource id decides below which expanders can produce
                    // properties.
                    var resourceId = TemplateVariableResolver.ResolveVariable(dictionary, variableValue);

                    // For a property value "Acct", "{parameter}.Id" references "Acct" for step and
                    // process templates, but "Acct.Id" for community templates.
                    var resourceIdVariable = isCommunityTemplate ? variableValue + ".Id" : variableValue;
                    variables.Add(new VariableDeclaration($"{parameterVariableName}.Id", resourceIdVariable.EncloseInOctostacheBraces(), scope: new ScopeSpecification(ScopeField.Action, action.Id))); 

                    // An expander contributes only when it handles the parameter's type and
                    // CanExpand accepts the resolved id. Each property name n then yields
                    // "{parameter}.n" referencing "{value}.n" and keeps that property's
                    // sensitivity flag.
                    foreach (var expander in variableExpanders.Where(expander => expander.ExpandsVariableType(parameter.GetVariableType(controlTypeRegistry)) && expander.CanExpand(resourceId)))
                    {
                        variables.AddRange(expander
                            .GetVariableReferencePropertiesToExpand(parameter.GetVariableType(controlTypeRegistry))
                            .Select(v => new VariableDeclaration(parameterVariableName + "." + v.name, (variableValue + "." + v.name).EncloseInOctostacheBraces(), v.isSensitive, scope: new ScopeSpecification(ScopeField.Action, action.Id))));
                    }
                }
            }

            // The timer wraps the whole loop, including any process template loads awaited inside
            // it.
            using (ExecutionTimer.Begin("Processing expandable variables", logger))
            {
                foreach (var action in process.GetAllResolvedActions())
                {
                    if (action.IsBasedOnStepTemplate())
                    {
                        var actionTemplateId = action.GetActionTemplateId();
                        var actionTemplateVersion = action.GetActionTemplateVersion();
                        var actionTemplate = actionTemplateVersionFinder.Find(actionTemplateId, actionTemplateVersion);
                        // The continue skips the community and process template passes for this
                        // action as well, when its template version is not found or none of its
                        // parameters is expandable.
                        if (actionTemplate is null || variableExpanders.None(expander => actionTemplate.Parameters.Any(parameter => expander.ExpandsVariableType(parameter.GetVariableType(controlTypeRegistry)))))
                        {
                            continue;
                        }

                        ExpandTypedVariables(action, actionTemplate.Parameters);
                    }

                    // Community template parameters are expanded with the ".Id" suffix form.
                    if (action.CommunityActionTemplateSnapshot != null)
                    {
                        var communityActionTemplateSnapshotOfficialParameters = action.CommunityActionTemplateSnapshot.Parameters;
                        ExpandTypedVariables(action, communityActionTemplateSnapshotOfficialParameters, true);
                    }

                    if (action.IsFromAnyProcessTemplateStep())
                    {
                        // The slug and version are asserted non-null because
                        // IsFromAnyProcessTemplateStep has already matched; the version is loaded
                        // as the system.
                        var processTemplateVersion = await processTemplateVersionLoader.LoadProcessTemplateVersionAsSystem(
                            action.GetOriginatingProcessTemplateSlug()!,
                            action.GetOriginatingProcessTemplateVersion()!,
                            cancellationToken);

                        ExpandTypedVariables(action, processTemplateVersion.ProcessTemplate.Parameters);
                    }
                }
            }
        }

        /// <summary>
        /// Update removes every declaration with the name, whatever its scope, then adds one
        /// unscoped value. Each limit therefore has exactly one value, and the two flags are stored
        /// as "True".
        /// </summary>
        protected void EnforceArchiveLimitVariables(VariableCollection result)
        {
            void Update(string variableName, object newValue)
            {
                result.RemoveWhere(v => v.Name == variableName);
                result.Add(variableName, newValue.ToString()!);
            }

            Update(SpecialVariables.Calamari.ArchiveLimits.Enabled, true);
            Update(SpecialVariables.Calamari.ArchiveLimits.MetricsEnabled, true);
            Update(SpecialVariables.Calamari.ArchiveLimits.MaximumCompressionRatio, archiveLimitConfigurationStore.GetCompressionRatioLimit());
            Update(SpecialVariables.Calamari.ArchiveLimits.MaximumUncompressedSize, archiveLimitConfigurationStore.GetDeploymentPackageLimitBytes());
        }

        async Task CollectFeatureToggleVariables(IExecution execution, VariableCollection result, TSnapshot snapshot, CancellationToken cancellationToken)
        {
            // The enabled names are joined with commas, so toggles A and B give "A,B".
            var featureToggleNames = await configuredFeatureToggleProvider.GetEnabledFeatureToggleNames(cancellationToken);

            result.Add(SpecialVariables.EnabledFeatureToggles, string.Join(',', featureToggleNames));

            // The client identifier is produced only when that toggle is on. A version is included
            // only when the snapshot is a Release whose version parses; otherwise, as for other
            // snapshot kinds, null is passed.
            if (featureTogglesFeatureToggle.IsEnabled)
            {
                OctopusVersion? version = null;
                if (snapshot is Release release &&
                    new OctopusVersionParser().TryParse(release.Version, out var releaseVersion))
                {
                    version = releaseVersion;
                }

                var hashedClientId = await featureToggleClientIdentifierCreator.Create(execution.SpaceId, execution.ProjectId, execution.EnvironmentId, execution.TenantId, version, cancellationToken);
                result.Add(SpecialVariables.FeatureToggles.ClientIdentifier, hashedClientId, true);
            }

            // When the toggle is off the variable is simply absent rather than set to "False".
            var uniquePowerShellCachePathFeatureToggle = await useUniquePowerShellCachePathFeatureToggle.IsEnabled(cancellationToken);

            if (uniquePowerShellCachePathFeatureToggle)
            {
                result.Add(SpecialVariables.Action.PowerShell.UniqueCachePath, bool.TrueString);
            }
        }
    }
}
