/*
 * Builds a preview of the variable values a deployment would resolve for a chosen project and,
 * optionally, a channel, tenant, environment, machine, role and step, and returns them as JSON.
 * The handler checks the caller's view permission and opens one transaction. It then loads the
 * named records from the full-table cache and gathers project, library-set and tenant variables,
 * passing each through the same inaccessible-variables filter. The deployment manifest factory
 * merges these into one preview collection. Sensitive values are then masked, and the collection
 * is resolved against a scope scenario built from the request, so that each variable name yields
 * one value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Channels;
using Octopus.Core.Model.Deployments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Permissions;
using Octopus.Core.Util;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class VariablePreviewListAction : CustomActionResponder<VariablePreviewListAction>
    {
        private readonly IOctopusRelationalStore relationalStore;
        readonly IDeploymentManifestFactory deploymentManifestFactory;
        private readonly ILifecycleService lifecycleService;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public VariablePreviewListAction(IOctopusRelationalStore relationalStore, IDeploymentManifestFactory deploymentManifestFactory, ILifecycleService lifecycleService, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.relationalStore = relationalStore;
            this.deploymentManifestFactory = deploymentManifestFactory;
            this.lifecycleService = lifecycleService;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }
        
        protected override Permission ActionLevelPermission => Permission.Unknown; // enough to get here - we'll do the spectific checks in the action

        /// <summary>
        /// Reads the query values project, channel, tenant, action, environment, machine and role.
        /// A missing value becomes an empty string, which makes the matching record null. A null
        /// record leaves its scope field unset in the scenario, so the preview widens rather than
        /// failing.
        /// </summary>
        protected override IResponseProvider ExecuteRegistered()
        {
            
            // minimum permissions for ExecuteDeploymentStats.ThrowIfCannotPreviewVariables()
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.DeploymentView,
                new []{
                    "environments-*",
                    "projectgroups-*",
                    "projects-*",
                    "tenants-*"});

            // Every load below, plus the filter rule and the template version finder, shares this
            // one transaction, so all records and variable sets are read within it.
            using (IOctopusRelationalTransaction transaction = relationalStore.BeginTransaction(RetriableOperation.LoadConsistent))
            {
                // Some of the validation is turned off at the deployment step because it should already be valid
                // se we don't need to do that validation again, but here we more or less have to go
                // back to the weird IDs the deployment uses
                string projectId = Request.Query.project.HasValue ? (string)Request.Query.project.Value : string.Empty;
                // Lookups on this read-only cache view return sequences. FirstOrDefault turns a
                // missing id into null.
                var all = relationalStore.FullTableCache.ForReadingOnly;
                Project project = all.Get<Project>(transaction, p =>  p.Id == projectId).FirstOrDefault();
                var channels = all.Get<Channel>(transaction, c => c.ProjectId == projectId);                
                
                string channelId = Request.Query.channel.HasValue ? (string)Request.Query.channel.Value : string.Empty;
                string tenantId = Request.Query.tenant.HasValue ? (string)Request.Query.tenant.Value : string.Empty;
                string actionId = Request.Query.action.HasValue ? (string)Request.Query.action.Value : string.Empty;
                string environmentId = Request.Query.environment.HasValue ? (string)Request.Query.environment.Value : string.Empty;
                string machineId = Request.Query.machine.HasValue ? (string)Request.Query.machine.Value : string.Empty;
                string role = Request.Query.role.HasValue ? (string)Request.Query.role.Value : string.Empty;
                // Unlike the other lookups, the channel is found with Single over the project's
                // own channels. A channel id not belonging to the project throws instead of giving
                // null.
                Channel channel = !string.IsNullOrEmpty(channelId) ? channels.Single(c => c.Id == channelId) : null;
                Tenant tenant = !string.IsNullOrEmpty(tenantId) ? all.Get<Tenant>(transaction, c => c.Id == tenantId).FirstOrDefault() : null;
                DeploymentTarget deploymentTarget = !string.IsNullOrEmpty(machineId)
                    ? all.Get<DeploymentTarget>(transaction, c => c.Id == machineId).FirstOrDefault()
                    : null;
                // The project group and space come from the project itself, not from the query.
                ProjectGroup projectGroup = all.Get<ProjectGroup>(transaction, c => c.Id == project.ProjectGroupId).FirstOrDefault();
                var space = transaction.LoadRequired<Space>(project.SpaceId);
                DeploymentEnvironment environment = !string.IsNullOrEmpty(environmentId) ? all.Get<DeploymentEnvironment>(transaction, c => c.Id == environmentId).FirstOrDefault() : null;

                DeploymentProcess deploymentProcess = transaction.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);                

                // The tag mapper is built from every tag set in the cache and is handed to the
                // factory for tag-name handling.
                var allTagSets = new DocumentList<TagSet>(all.Get<TagSet>(transaction));
                var tagMapper = new CanonicalTagNameMapper(allTagSets);
                
                // The current principal's user record is loaded and must exist.
                var user = transaction.LoadRequired<User>(OctopusPrincipal.Id);
                
                // action can be null: this is an action-centric page
                var action = string.IsNullOrEmpty(actionId) ? null : deploymentProcess.FindAction(actionId);
                
                // One filter instance serves the project, library and tenant gatherers, so all
                // three sources are trimmed under the same access rules and the same transaction.
                var inaccessibleVariablesWillBeRemovedRule = new InaccessibleVariablesWillBeRemovedRule
                {
                    LifecycleService = lifecycleService,
                    Transaction = transaction,
                    Store = relationalStore,
                    SinglePartitionPrincipal = singlePartitionPrincipal
                };
                var projectVarsBeforeGitInterception = GetProjectVariables(transaction, inaccessibleVariablesWillBeRemovedRule, project); 
                var libraryVars = GetLibraryVariables(transaction, inaccessibleVariablesWillBeRemovedRule, project);
                var tenantVars = GetTenantVariables(transaction, inaccessibleVariablesWillBeRemovedRule, tenant, project, environment);
                // The factory combines the three filtered collections with the loaded records into
                // the full preview collection. This collection still holds every scoped candidate
                // for each name.
                var variablesForPreview = deploymentManifestFactory.CreatePreviewVariables(
                    project,
                    deploymentProcess,
                    environment,
                    channel,
                    projectGroup,
                    user,
                    projectVarsBeforeGitInterception,
                    libraryVars,
                    tenant,
                    space,
                    tagMapper,
                    tenantVars,
                    new ActionTemplateVersionFinder(transaction)
                );

                // The scenario is built only from the records that were found. Null records
                // contribute nothing.
                ScopeScenario scenario = GetScopeScenario(project, environment, tenant, channel, action, deploymentTarget, role);
                // Masking runs before resolution, so any sensitive name resolves to the mask
                // string, not its stored value.
                ReplaceSensitiveVariableValues(variablesForPreview);
                
                // ToDictionary picks, for each name, the value whose scope matches the scenario.
                // The names are then listed as name/value resources.
                var variableDictionary = variablesForPreview.ToDictionary(scenario);
                var variables = variableDictionary.GetNames().Select(name => new VariableResource { Name = name, Value = variableDictionary.Get(name) }).ToList();
                return ResultRegistration.ReturnOctopusJson(this, new VariableSetResource { Variables = variables });
            }
        }

        /// <summary>
        /// Wraps the tenant variables in a set owned by the project, so the filter can treat them
        /// like a stored variable set. The filtered collection is then taken back out of that
        /// wrapper.
        /// </summary>
        VariableCollection GetTenantVariables(IRelationalTransaction transaction, InaccessibleVariablesWillBeRemovedRule filter, Tenant tenant, Project project, DeploymentEnvironment environment)
        {
            VariableCollection tenantVariables = DeploymentFactory.GetAndValidateTenantVariables(transaction, tenant, project, environment);
            VariableSet tenantVariableSet = new VariableSet(project.SpaceId)
            {
                Variables = tenantVariables,
                OwnerId = project.Id
            };
            filter.FilterVariableSet(tenantVariableSet);
            return tenantVariableSet.Variables;
        }

        /// <summary>
        /// The sensitive declarations are snapshotted to an array before RemoveWhere changes the
        /// collection. Each is re-added with the same name, scope and description, but with the
        /// value "********" marked non-sensitive. For example, a sensitive DbPassword scoped to one
        /// environment comes back as DbPassword = "********" with that same scope.
        /// </summary>
        static void ReplaceSensitiveVariableValues(VariableCollection variables)
        {
            var sensitiveVars = variables.Where(v => v.IsSensitive).ToArray();
            variables.RemoveWhere(v => v.IsSensitive);
            foreach (var variable in sensitiveVars)
            {
                var newVariable = new VariableDeclaration(variable.Name, new PropertyValue("********", false), variable.Scope, variable.Description);
                variables.Add(newVariable);
            }
        }

        /// <summary>
        /// Returns an empty collection without loading anything when the project includes no
        /// library sets. Otherwise it adds the template defaults from all libraries first, then
        /// each library's stored variable set after filtering.
        /// </summary>
        VariableCollection GetLibraryVariables(IRelationalTransaction transaction, InaccessibleVariablesWillBeRemovedRule filter, Project project)
        {
            var libraryVariables = new VariableCollection();

            if (!project.IncludedLibraryVariableSetIds.Any())
                return libraryVariables;

            // One load fetches every included library set. Its result is enumerated twice: once
            // for the templates and once for the variable sets.
            var variableSetForEachLibrary = transaction.Load<LibraryVariableSet>(project.IncludedLibraryVariableSetIds);
            libraryVariables.AddRange(variableSetForEachLibrary.SelectMany(AddTemplates));

            foreach (LibraryVariableSet library in variableSetForEachLibrary)
            {
                var variableSetForLibrary = LoadAndFilterVariableSet(transaction, filter, library.VariableSetId);
                libraryVariables.AddRange(variableSetForLibrary.Variables);
            }

            return libraryVariables;
        }

        /// <summary>
        /// The stored project variable set, after filtering, is added first. The project's own
        /// template defaults follow.
        /// </summary>
        VariableCollection GetProjectVariables(IRelationalTransaction transaction, InaccessibleVariablesWillBeRemovedRule filter, Project project)
        {
            var projectVariables = new VariableCollection();

            // Although the process variables are included in the package when we create it, we still want to
            // include them here, in case the process has been modified since the package was created.
            projectVariables.AddRange(LoadAndFilterVariableSet(transaction, filter, project.VariableSetId).Variables);
            projectVariables.AddRange(AddTemplates(project));

            return projectVariables;
        }
        
        /// <summary>
        /// Loads the set by id and filters it in place. The same instance is returned with its
        /// variables reduced.
        /// </summary>
        VariableSet LoadAndFilterVariableSet(IRelationalTransaction transaction, InaccessibleVariablesWillBeRemovedRule filter, string variableSetId)
        {
            var variableSet = transaction.Load<VariableSet>(variableSetId);
            filter.FilterVariableSet(variableSet);
            return variableSet;
        }
        
        /// <summary>
        /// Only templates that have a default become declarations. Each declaration keeps the
        /// default's sensitivity flag, so a sensitive default is masked later like any other
        /// sensitive variable.
        /// </summary>
        static IEnumerable<VariableDeclaration> AddTemplates(IHaveTemplates owner)
        {
            return owner
                .Templates
                .Where(template => template.HasDefault)
                .Select(template => new VariableDeclaration(template.Name, template.DefaultValue.Value, template.DefaultValue.IsSensitive));
        }

        /// <summary>
        /// Project and IsPreviewOrRunbook are always set. Every other field is added only when its
        /// value was supplied, so an absent field does not narrow the match.
        /// </summary>
        static ScopeScenario GetScopeScenario(
            Project project,
            DeploymentEnvironment environment,
            Tenant tenant,
            Channel channel,
            DeploymentAction action,
            DeploymentTarget deploymentTarget,
            string role)
        {
            var builder = new ScopeSpecificationBuilder()
                .Add(ScopeField.Project, project.Id)
                .Add(ScopeField.IsPreviewOrRunbook, true.ToString());

            if (environment != null)
                builder[ScopeField.Environment] = environment.Id;

            if (channel != null)
                builder[ScopeField.Channel] = channel.Id;

#pragma warning disable 618
            // Warning 618, which flags use of obsolete members, is suppressed around the Action
            // and Machine scope fields.
            if (action != null)
                builder[ScopeField.Action] = action.Id;

            if (deploymentTarget != null)
                builder[ScopeField.Machine] = deploymentTarget.Id;
#pragma warning restore 618

            // A role that is empty or only whitespace is ignored rather than added as a blank
            // target role.
            if (!string.IsNullOrWhiteSpace(role))
                builder[ScopeField.TargetRole] = role;

            if (tenant != null)
            {
                builder[ScopeField.Tenant] = tenant.Id;
                // Tenant tags are added as one multi-value scope, and only when the tenant has at
                // least one tag.
                if (tenant.TenantTags.Any())
                    builder[ScopeField.TenantTag] = new ScopeValue(tenant.TenantTags);
            }

            return new ScopeScenario(builder);
        }

        /// <summary>
        /// This is the shared response registration for a 200 result, which the handler uses to
        /// serialise the variable set.
        /// </summary>
        static readonly OctopusJsonRegistration<VariableSetResource> ResultRegistration = RegisterReturnedResponse(HttpStatusCode.OK);
    }
}
