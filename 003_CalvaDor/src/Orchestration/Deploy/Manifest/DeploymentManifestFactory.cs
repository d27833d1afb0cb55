using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.Deploy.Manifest
{
    public class DeploymentManifestFactory : IDeploymentManifestFactory
    {
        readonly IMachineVariableCollector machineVariableCollector;

        public DeploymentManifestFactory(IMachineVariableCollector machineVariableCollector)
        {
            this.machineVariableCollector = machineVariableCollector;
        }

        public VariableCollection CreateReleaseCreationVariables(Channel channel, Project project,
                                                                 DeploymentProcess process, ProjectGroup projectGroup, 
                                                                 VariableCollection projectVariables, User initiator, 
                                                                 VariableCollection libraryVariables)
        {
            
            var result = new VariableCollection();
            CollectEntityContributionVariables(result, project, projectGroup, channel);
            CollectStepVariables(null, process, result);
            CollectInitiatorVariables(initiator, result);
            CollectUserVariables(project, null, projectVariables, libraryVariables, result, process);
            CorrectDeprecatedVariables(result);

            return result;
        }
        
        public VariableCollection CreateManifestVariables(string listenPrefixes, Deployment deployment, Project project,
            DeploymentProcess process, DeploymentEnvironment environment, Release release, Channel channel, ServerTask task, 
            IList<Machine> environmentMachines, IList<Account> environmentAccounts, IList<MachinePolicy> machinePolicies, 
            RetentionPeriod tentacleRetentionPeriod, ProjectGroup projectGroup, User initiator, VariableCollection projectVariables,
            VariableCollection libraryVariables, Release previousRelease, Release previousReleaseForEnvironment, Deployment previousSuccessfulEnvironmentDeployment, 
            Release currentReleaseForEnvironment, Tenant tenant, ICanonicalTagNameMapper tagNameMapper, VariableCollection tenantVariables, 
            IActionTemplateVersionFinder actionTemplateVersionFinder, ICollection<Certificate> certificates)
        {
            var result = new VariableCollection();
            CollectAgentVariables(result);
            CollectEntityContributionVariables(result, deployment, project, projectGroup, environment, release, task, channel);
            
            //environment specific stuff
            CollectMachines(environmentMachines, result);
            CollectTenantVariables(tenant, tagNameMapper, tenantVariables, result);
            CollectMachineByRoleVariables(environmentMachines, result);
            CollectWebLinkVariables(listenPrefixes, deployment, project, release, result);
            CollectMachineScopedVariables(environmentMachines, environmentAccounts, tagNameMapper, result);

            CollectStepVariables(release, process, result);
            CollectInitiatorVariables(initiator, result);
            CollectRetentionPolicyVariables(result, tentacleRetentionPeriod, project);
            CollectGuidedFailureVariables(result, deployment);
            CollectSkipBehaviourVariables(result, deployment, project);
            CollectUserVariables(project, environment, projectVariables, libraryVariables, result, process);
            
            CollectHistoricalVariables(previousRelease, previousReleaseForEnvironment, previousSuccessfulEnvironmentDeployment, currentReleaseForEnvironment, result);
            
            CorrectDeprecatedVariables(result);
            
            ExpandTypedVariables(result, certificates);

            ExpandTypedActionTemplateParameters(result, process, actionTemplateVersionFinder);
            
            return result;
        }
        
        public void CollectMachines(IEnumerable<Machine> environmentMachines, VariableCollection result)
        {
            var machinesValue = machineVariableCollector.CollectMachines(environmentMachines);
            result.Add(machinesValue);
        }

        static void CollectAgentVariables(VariableCollection result)
        {
            result.Add(SpecialVariables.Agent.ProgramDirectoryPath, $"#{{env:{"AgentProgramDirectoryPath"}}}");
        }

        static void CollectHistoricalVariables(Release previousRelease, Release previousReleaseForEnvironment, Deployment previousSuccessfulEnvironmentDeployment, Release currentReleaseForEnvironment, VariableCollection result)
        {
            if (previousRelease != null)
            {
                result.Add(SpecialVariables.Release.Previous.Id, previousRelease.Id);
                result.Add(SpecialVariables.Release.Previous.Number, previousRelease.Version);
            }
            if (previousReleaseForEnvironment != null)
            {
                result.Add(SpecialVariables.Release.PreviousForEnvironment.Id, previousReleaseForEnvironment.Id);
                result.Add(SpecialVariables.Release.PreviousForEnvironment.Number, previousReleaseForEnvironment.Version);
            }
            if (currentReleaseForEnvironment != null)
            {
                result.Add(SpecialVariables.Release.CurrentForEnvironment.Id, currentReleaseForEnvironment.Id);
                result.Add(SpecialVariables.Release.CurrentForEnvironment.Number, currentReleaseForEnvironment.Version);
            }
            if (previousSuccessfulEnvironmentDeployment != null)
            {
                result.Add(SpecialVariables.Deployment.PreviousSuccessful.Id, previousSuccessfulEnvironmentDeployment.Id);
            }
        }

        static void CollectSkipBehaviourVariables(VariableCollection result, Deployment deployment, Project project)
        {
            if (project.DefaultToSkipIfAlreadyInstalled)
            {
                result.Add(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, true.ToString());
            }
            if (deployment.ForcePackageRedeployment)
            {
                var scope = new ScopeSpecification(ScopeField.Private, new ScopeValue(true.ToString()));
                
                // Ensure that tentacle gets this so that we redeploy and don't skip
                result.Add(
                    new VariableDeclaration(
                        SpecialVariables.Action.Package.SkipIfAlreadyInstalled, 
                        false.ToString(),
                        false,
                        scope));
            }
        }

        static void CollectTenantVariables(Tenant tenant, ICanonicalTagNameMapper tagNameMapper, VariableCollection tenantVariables, VariableCollection result)
        {
            if (tenant != null)
            {
                var canonicalTags = tenant.TenantTags.Select(tagNameMapper.GetCanonicalTagNameFromTagId).NotNull();

                // Normally, this is coming from the environment summary, but for integration we need to set this up explicitly.
                result.Add(new VariableDeclaration(SpecialVariables.Deployment.Tenant.Id, tenant.Id, false, new ScopeSpecification(ScopeField.Tenant, tenant.Id)));
                result.Add(new VariableDeclaration(SpecialVariables.Deployment.Tenant.Name, tenant.Name, false, new ScopeSpecification(ScopeField.Tenant, tenant.Id)));
                result.Add(new VariableDeclaration(SpecialVariables.Deployment.Tenant.Tags, string.Join(",", canonicalTags), false, new ScopeSpecification(ScopeField.Tenant, tenant.Id)));
            }

            foreach (var variable in tenantVariables)
            {
                var duplicated = variable.DuplicateWithId(v => v.Scope[ScopeField.User] = new ScopeValue(true.ToString()));
                result.Add(duplicated);
            }
        }

        static void CollectInitiatorVariables(User initiator, VariableCollection result)
        {
            if (initiator == null)
            {
                return;
            }

            result.Add(SpecialVariables.Deployment.CreatedBy.Id, initiator.Id);
            result.Add(SpecialVariables.Deployment.CreatedBy.Username, initiator.Username);
            result.Add(SpecialVariables.Deployment.CreatedBy.DisplayName, initiator.DisplayName);
            result.Add(SpecialVariables.Deployment.CreatedBy.EmailAddress, initiator.EmailAddress);
        }

        static void CollectGuidedFailureVariables(VariableCollection result, Deployment deployment)
        {
            var useGuidedFailure = deployment.UseGuidedFailure;
            result.Add(SpecialVariables.UseGuidedFailure, useGuidedFailure.ToString());
        }

        // this needs to only use the projects selected release
        static void CollectStepVariables(Release release, DeploymentProcess process, VariableCollection result)
        {
            var depricatedVariables = new Dictionary<string, string>
            {
                { SpecialVariables.Action.Package.PackageId, SpecialVariables.Action.Package.NuGetPackageId },
                { SpecialVariables.Action.Package.PackageVersion, SpecialVariables.Action.Package.NuGetPackageVersion },
                { SpecialVariables.Action.Package.FeedId, SpecialVariables.Action.Package.NuGetFeedId }
            };

            foreach (var step in process.Steps)
            {
                var stepNumber = process.GetStepNumber(step.Id);

                foreach (var action in step.Actions)
                {
                    var actionVariableCollection = new VariableCollection();
                    var actionNumber = process.GetActionNumber(action);
                    actionVariableCollection.Add(SpecialVariables.Action.Number, actionNumber);
                    actionVariableCollection.Add(SpecialVariables.Action.StepName, step.Name);
                    actionVariableCollection.Add(SpecialVariables.Step.Number, stepNumber);

                    var selectedPackage = release?.GetSelectedPackageVersion(action);
                    if (!string.IsNullOrWhiteSpace(selectedPackage))
                    {
                        actionVariableCollection.Add(SpecialVariables.Action.Package.PackageVersion, selectedPackage);
                    }

                    step.ContributeVariables(actionVariableCollection);
                    action.ContributeVariables(actionVariableCollection);

                    foreach (var kvp in depricatedVariables)
                    {
                        // Find the new name and the deprecated one
                        var variable = actionVariableCollection.FirstOrDefault(v => v.Name.Equals(kvp.Key));
                        var deprecated = actionVariableCollection.FirstOrDefault(v => v.Name.Equals(kvp.Value));
                        // Only add the deprecated name if its new version DOES exist, but the deprecated version DOESNT, and the other way round
                        if (variable != null && deprecated == null)
                        {
                            actionVariableCollection.Add(variable.DuplicateWithId(b => b.Name = kvp.Value));
                        }
                        else if (variable == null && deprecated != null)
                        {
                            actionVariableCollection.Add(deprecated.DuplicateWithId(b => b.Name = kvp.Key));
                        }
                    }

                    // step specific stuff
                    foreach (var variable in actionVariableCollection)
                    {
                        // these are inherited by everything in the step
                        result.Add(variable.Duplicate(v => v.SetScope(new ScopeSpecification(ScopeField.Action, action.Id))));
                    }
                    
                    foreach (var vari in actionVariableCollection.Where(variable => SpecialVariables.IsActionVariable(variable.Name)))
                    {
                        // these are inherited by action only
                        result.Add(vari.Duplicate(v => v.Name = SpecialVariables.IndexActionVariableByKey(vari.Name, action.Name)));

                        if (depricatedVariables.ContainsKey(vari.Name))
                        {
                            result.Add(vari.Duplicate(v => v.Name = SpecialVariables.IndexActionVariableByKey(depricatedVariables[vari.Name], action.Name)));
                        }
                    }

                    foreach (var vari in actionVariableCollection.Where(variable => SpecialVariables.IsStepVariable(variable.Name)))
                    {
                        // these are available for all steps
                        result.Add(vari.Duplicate(v => v.Name = SpecialVariables.IndexStepVariableByKey(vari.Name, step.Name)));
                    }


                }
            }
        }

        private static void CorrectDeprecatedVariables(VariableCollection result)
        {
            var deprecatedAliasedFields = GetAllFieldsWithDeprecatedAliases(typeof(SpecialVariables));
            
            foreach (var correctVarField in deprecatedAliasedFields)
            {
                var correctVariableName = correctVarField.GetValue(null) as string;
                var aliases = Attribute.GetCustomAttribute(correctVarField, typeof(DeprecatedAliasAttribute)) as DeprecatedAliasAttribute;
                if (aliases != null)
                {
                    foreach (var aliasName in aliases.Aliases)
                    {
                        foreach (var aliasedValue in result.Where(v => v.Name.Equals(aliasName)).ToList())
                        {
                            if (!result.Any(v => v.Name.Equals(correctVariableName) && (v.Scope == null && aliasedValue.Scope == null || (v.Scope != null && v.Scope.Equals(aliasedValue.Scope)))))
                            {
                                result.Add(new VariableDeclaration(correctVariableName, "#{" + aliasName + "}", scope:aliasedValue.Scope));
                            }
                        }
                    }
                }
            }
        }

        private static IEnumerable<FieldInfo> GetAllFieldsWithDeprecatedAliases(Type type)
        {
            Action<ICollection<Type>, Type> addNestedTypes = null;
            addNestedTypes = (collection, newtype) =>
            {
                foreach (var t in newtype.GetNestedTypes(BindingFlags.Public))
                {
                    collection.Add(t);
                    addNestedTypes(collection, t);
                }
            };

            var listTypes = new List<Type>{type};
            addNestedTypes(listTypes, type);

            return listTypes.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(p => Attribute.IsDefined(p, typeof(DeprecatedAliasAttribute))));
        }

        static void CollectWebLinkVariables(string listenPrefixes, Deployment deployment, Project project, Release release, VariableCollection result)
        {
            // try and find a prefix that's not localhost
            var baseUrl = EnumerableExtensions.NotNullOrWhiteSpace(listenPrefixes.Split(',', ';'))
                .OrderBy(s => s.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) == -1 ? 0 : 1)
                .ThenBy(s => s.IndexOf("https:", StringComparison.OrdinalIgnoreCase) == 0 ? 0 : 1)
                .DefaultIfEmpty("http://localhost")
                .First()
                .TrimEnd('/')
                .ToLowerInvariant();

            baseUrl = baseUrl.Replace("localhost", Environment.MachineName);

            result.Add(SpecialVariables.Web.BaseUrl, baseUrl);
            result.Add(SpecialVariables.Web.DeploymentLink, RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Deployments.Show, new { deploymentId = deployment.Id })));
            result.Add(SpecialVariables.Web.ReleaseLink, RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Releases.Show, new { releaseId = release.Id })));
            result.Add(SpecialVariables.Web.ProjectLink, RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Projects.Show, new{projectId = project.Id})));
        }

        static string RemoveTilde(string relativePath)
        {
            if (relativePath.StartsWith("~"))
            {
                return relativePath.Substring(1);
            }

            return relativePath;
        }

        public static void CollectMachineScopedVariables(IEnumerable<Machine> environmentMachines, IList<Account> environmentAccounts, ICanonicalTagNameMapper tagNameMapper, VariableCollection result)
        {
            foreach (var machine in environmentMachines)
            {
                var machineSpecificVariableCollection = new VariableCollection();
                // Old values
                machine.ContributeVariables(machineSpecificVariableCollection);

                // New values
                var machineTenantTags = machine.TenantTags.Select(tagNameMapper.GetCanonicalTagNameFromTagId).NotNull();
                machineSpecificVariableCollection.Add(SpecialVariables.Machine.Tags, machineTenantTags);
                machineSpecificVariableCollection.Add(SpecialVariables.Machine.TenantIds, machine.TenantIds);

                // Account variables for this machine
                var accountEndpoint = machine.Endpoint as IEndpointWithAccount;
                if (accountEndpoint != null)
                {
                    var account = environmentAccounts.Single(x => x.Id == accountEndpoint.AccountId);

                    // Ensures all the (non sensitive) account variables and their metadata is available in the environment.
                    account.ContributeVariables(machineSpecificVariableCollection);
                }

                
                result.AddRange(machineSpecificVariableCollection.Select(m => m.Duplicate(b => b.SetScope(new ScopeSpecification(ScopeField.Machine, new ScopeValue(machine.Id))))));
            }
        }

        public void CollectMachineByRoleVariables(IEnumerable<Machine> environmentMachines, VariableCollection result)
        {
            var machinesInRoleVars = machineVariableCollector.CollectMachineByRoleVariables(environmentMachines);
            foreach (var name in machinesInRoleVars.GetNames())
            {
                result.Add(name, machinesInRoleVars.Get(name), false);
            }
        }

        static void CollectEntityContributionVariables(VariableCollection result, params IContributeVariables[] contributors)
        {
            foreach (var contributor in contributors)
            {
                contributor?.ContributeVariables(result);
            }
        }

        static void CollectRetentionPolicyVariables(VariableCollection result, RetentionPeriod retentionPolicy, Project project)
        {
            // we don't know the RetentionPolicySubset at this point as it depends on releases and deployments
            // we just need to add it to the collection so environment json isn't wonky
            result.Add(new VariableDeclaration(SpecialVariables.Tentacle.CurrentDeployment.RetentionPolicySubset, "<default>", scope: null));

            var retentionPolicySet = "#{if Octopus.Deployment.Tenant.Id}#{Octopus.Deployment.Tenant.Id}/#{/if}#{Octopus.Environment.Id}/#{Octopus.Project.Id}/Step-#{Octopus.Action.Name}/#{Octopus.Machine.Id}";
            if (project.DiscreteChannelRelease)
            {
                retentionPolicySet += "/#{Octopus.Release.Channel.Id}";
            }

            result.Add(new VariableDeclaration(SpecialVariables.RetentionPolicySet, $"{retentionPolicySet}/#{{Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset}}", scope: null));

            var policy = retentionPolicy;

            if (policy.ShouldKeepForever) return;

            if (policy.Unit == RetentionUnit.Items)
            {
                result.Add(SpecialVariables.RetentionPolicyItemsToKeep, policy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
            }

            if (policy.Unit == RetentionUnit.Days)
            {
                result.Add(SpecialVariables.RetentionPolicyDaysToKeep, policy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
            }
        }

        static void CollectUserVariables(Project project, DeploymentEnvironment environment, VariableCollection projectVariables, VariableCollection libraryVariables, VariableCollection result, DeploymentProcess process)
        {
            var scopeSpecBuilder = new ScopeSpecificationBuilder();
            if (environment != null)
            {
                scopeSpecBuilder[ScopeField.Environment] = new ScopeValue(environment.Id);
            }

            var scenario = new ScopeScenario(scopeSpecBuilder);

            foreach (var projectVariable in projectVariables.Slice(scenario))
            {
                var scoped = projectVariable.DuplicateWithId(v => v.SetScopeValue(ScopeField.Project, new ScopeValue(project.Id)).SetScopeValue(ScopeField.User, new ScopeValue(true.ToString())));
                result.Add(scoped);
                CreateTargetedVersionIfNeeded(result, scoped);
                CreateActionTargetedVersionIfNeeded(result, scoped, process);
            }

            foreach (var libraryVariable in libraryVariables.Slice(scenario))
            {
                var scoped = libraryVariable.DuplicateWithId(v => v.SetScopeValue(ScopeField.User, new ScopeValue(true.ToString())));
                result.Add(scoped);
                CreateTargetedVersionIfNeeded(result, scoped);
                CreateActionTargetedVersionIfNeeded(result, scoped, process);
            }

        }

        static void CreateTargetedVersionIfNeeded(VariableCollection result, VariableDeclaration scoped)
        {
            if (scoped.Scope.TryGetValue(ScopeField.Role, out var roleScope) && roleScope.Any())
            {
                var duplicate = scoped.Duplicate(v => v.RemoveScope(ScopeField.Role).SetScopeValue(ScopeField.TargetRole, roleScope));
                result.Add(duplicate);
            }
        }

        static void CreateActionTargetedVersionIfNeeded(VariableCollection result, VariableDeclaration scoped, DeploymentProcess process)
        {
            if (!SpecialVariables.IsIndexedActionVariable(scoped.Name))
                return;
            var actionName = SpecialVariables.GetActionVariableIndex(scoped.Name);

            var action = process.Steps
                .SelectMany(x => x.Actions)
                .FirstOrDefault(x => x.Name == actionName);
            if (action == null)
                return;

            var unindexedVariable = SpecialVariables.GetUnindexedActionVariable(scoped.Name);
            var result2 = scoped.Builder()
                                .SetName(unindexedVariable)
                                .NewId()
                                .SetScopeValue(ScopeField.Action, new ScopeValue(action.Id));
            result.Add(result2);
        }

        private static void ExpandTypedVariables(VariableCollection variables, IEnumerable<IExpandVariables> variableExpanders)
        {
            var newVariables = new List<VariableDeclaration>();
            foreach (var variable in variables)
            {
                foreach (var expander in variableExpanders)
                {
                    if (expander.CanExpandVariable(variable))
                    {
                        newVariables.AddRange(expander.ExpandVariable(variable));
                    }
                }
            }
            variables.AddRange(newVariables);
        }

        private static void ExpandTypedActionTemplateParameters(VariableCollection variables,
                                                                DeploymentProcess deploymentProcess,
                                                                IActionTemplateVersionFinder actionTemplateVersionFinder)
        {
            var customActions = deploymentProcess.AllActions.Where(a => a.TemplateIdAndVersion.HasValue);
            foreach (var action in customActions)
            {
                var templateAndVersion = action.TemplateIdAndVersion.Value;
                var template = actionTemplateVersionFinder.Find(templateAndVersion.Key, templateAndVersion.Value);
                if (template == null)
                {
                    // This will likely never happen as the deploy use case won't start if we're missing the action
                    // template but let's leave it here just in case
                    continue;
                }

                foreach (var parameter in template.Parameters.Where(p => p.IsCertificate()))
                {
                    if (action.Properties.ContainsKey(parameter.VariableName))
                    {
                        var certificateId = action.Properties[parameter.VariableName].Value;
                        var scope = new ScopeSpecification(ScopeField.Action, action.Id);
                        variables.AddRange(Certificate.ExpandVariableReference(parameter.VariableName, certificateId, scope));
                    }
                }
            }
        }
    }
}
