/*
 * Shared helpers for service-message handlers that register deployment targets from script output.
 * Handlers build a target with BuildTarget, check the message with ValidateMessageForTarget and
 * the endpoint with ValidateTargetIsType. ApplyScopingToTarget copies environment, role and tenant
 * scoping from the deployment variables. RunHealthCheck then checks the machines matching the
 * target's roles in each environment and tenant. It rewrites the deployment's machine list, role
 * and scoped variables on the command, and saves the command's manifest variables in one
 * transaction.
 */
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using EnsureThat;
using Octopus.Core.Model.Tenants;
using Octostache;
using Nevermore;
using CalvaDor.MessageContracts;
using NuGet.Versioning;
using Octopus.Core;
using Octopus.Diagnostics;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.KeyVaults;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Releases;
using Octopus.Core.Model.Tasks;
using Octopus.Core.Proxies;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using static Octopus.Core.Resources.DeploymentStepProperties;
using Octopus.Core.Resources.Validation;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Core.Variables;
using Octopus.Core.Versioning;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public abstract class ServiceMessageHandlerTargetBase : ServiceMessageHandlerBase
    {
        readonly IHealthCheckCore healthCheckCore;
        readonly IHealthCheckService healthCheckService;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IMachineService machineService;
        
        public ServiceMessageHandlerTargetBase(ILog logger,
            IOctopusRelationalStore store,
            IEventStore eventStore,
            IHealthCheckCore healthCheckCore,
            IHealthCheckService healthCheckService,
            IMachineVariableCollector machineVariableCollector,
            IMachineService machineService
        ) : base(logger, store, eventStore)
        {
            this.healthCheckCore = healthCheckCore;
            this.healthCheckService = healthCheckService;
            this.machineVariableCollector = machineVariableCollector;
            this.machineService = machineService;
        }

        protected void RunHealthCheck(DeploymentTarget machine, VariableCollection variables, string[] environmentIdOrNames, string[] tenentIdOrNames, ITaskContext taskContext, ActionCommand command)
        {
            // Set before converting to a dictionary so octopusVariables, which
            // UpdateIncludedMachines receives, carries the include-and-healthcheck mode.
            // AddOrReplace overwrites any earlier value.
            variables.AddOrReplace(new VariableDeclaration(SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment, HealthCheckIncludeMachinesInDeployment.IncludeAndHealthcheckRoleThumbprint.ToString()));
            var octopusVariables = variables.ToDictionary();
            var tenantIds = GetTenantIds(tenentIdOrNames);
            var environmentIds = GetEnvironmentIds(environmentIdOrNames);
            var spaceReferences = new ReferenceCollection(machine.Id);
            // Pairs every environment with every tenant, or with a single null tenant when none
            // are given. Environments E1 and E2 with no tenants give (E1, null) and (E2, null),
            // while two tenants give four pairs. Distinct drops repeats because anonymous types
            // compare by value.
            var tenantEnviromentDistinct = environmentIds
                .SelectMany(e => tenantIds.Any() ? tenantIds : new string[] { null }, (e, t) => new [] {e, t})
                .Select(p => new {Environment = p[0], Tenant = p[1]})
                .Distinct();
            // Ids of machines already handled by an earlier pair, so overlapping environment and
            // tenant pairs do not check the same machine twice.
            var machinesChecked = new HashSet<string>();
            var project = GetProject(octopusVariables[SpecialVariables.Project.Id]);
            foreach (var tenantEnviroment in tenantEnviromentDistinct)
            {
                //get all machines we have not healthchecked
                var possibleMachines = healthCheckCore.GetPossibleMachines(tenantEnviroment.Tenant, tenantEnviroment.Environment, spaceReferences, new List<string>(), machine.Roles).ToList();
                possibleMachines = possibleMachines.Where(x => !machinesChecked.Contains(x.Id)).ToList();
                if (possibleMachines.Any())
                {
                    var machinePlans = healthCheckCore.GetMachinePlans(possibleMachines).ToList();

                    // Whether failures count as warnings or errors is decided from the first
                    // plan's work item only. First throws if the plans list is empty.
                    var machineCanBeSkippedDuringDeployment = machineService.CanMachineBeSkippedDuringDeployment(machinePlans.First().WorkItem, project);
                    if (machineCanBeSkippedDuringDeployment)
                    {
                        OctoParallel.ForEach(machinePlans, MaxParallelism.DefaultForMixedTasks, healthCheckService.PerformConnectivityCheckTreatingExceptionsAsWarnings, taskContext);
                    }
                    else
                    {
                        OctoParallel.ForEach(machinePlans, MaxParallelism.DefaultForMixedTasks, healthCheckService.PerformConnectivityCheckTreatingExceptionsAsErrors, taskContext);
                    }

                    //just in case a new machine popped up since first query
                    var allMachines = healthCheckCore.GetPossibleMachines(tenantEnviroment.Tenant, tenantEnviroment.Environment, spaceReferences, new List<string>(), machine.Roles);
                    // A machine without health data counts as healthy, since a null status is
                    // neither Unhealthy nor Unavailable.
                    var healthyMachines = allMachines.Where(x => x.Health?.Status != MachineStatus.Unhealthy && x.Health?.Status != MachineStatus.Unavailable).ToList();
                    var unhealthyMachines = allMachines.Except(healthyMachines);

                    if (healthyMachines.Any())
                    {
                        healthCheckCore.UpdateIncludedMachines(octopusVariables, healthyMachines, machineIds =>
                        {
                            // Machine ids are joined with commas, so M1 and M2 give "M1,M2". The
                            // result is written both to the command's global variables and to the
                            // local collection.
                            var newMachineValue = string.Join(",", machineIds);
                            command.ReplaceGlobalVariable(SpecialVariables.Deployment.Machines, newMachineValue);
                            variables.AddOrUpdate(new VariableDeclaration(SpecialVariables.Deployment.Machines), x => newMachineValue);
                        });

                        var roleVariables = machineVariableCollector.CollectMachineByRoleVariables(healthyMachines);
                        command.ReplaceGlobalVariables(roleVariables);

                        var scopedVariables = machineVariableCollector.CollectMachineScopedVariables(healthyMachines, tenantEnviroment.Environment);
                        command.ReplaceGlobalVariables(scopedVariables);

                        // Every machine found before the checks is marked, not only the healthy
                        // ones, but only when at least one healthy machine exists. Otherwise a
                        // later pair may check them again.
                        foreach (var hm in possibleMachines)
                            machinesChecked.Add(hm.Id);
                    }

                    // When skipping is not allowed, the first unhealthy machine throws, which ends
                    // the whole method before the manifest variables are saved.
                    foreach (var uhm in unhealthyMachines)
                    {
                        var message = $"{uhm.Name}({uhm.Id}) is unable to be contacted.";
                        if (machineCanBeSkippedDuringDeployment)
                        {
                            logger.Warn(message);
                        }
                        else
                        {
                            logger.Error(message);
                            throw new Exception($"Health check failed: {message}");
                        }
                    }
                }
            }

            // Reached only when no machine failed. The transaction is marked retriable for deletes
            // and updates, and the variables are committed together.
            using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(ServiceMessageHandlerTargetBase) + "." + nameof(RunHealthCheck)))
            {
                command.PersistManifestVariables(tx);
                tx.Commit();
            }
        }

        protected void ApplyScopingToTarget(DeploymentTarget target, ScriptOutputAction action, VariableDictionary variables)
        {
            // These are single-element arrays built from the deployment variables. An empty or
            // missing id leaves the target's environments or tenants untouched.
            var environmentIds = new[] { variables[SpecialVariables.Environment.Id] };
            var tenantIds = new[] { variables[SpecialVariables.Deployment.Tenant.Id] };
            if (environmentIds.Any(x => !string.IsNullOrEmpty(x)))
                target.EnvironmentIds.AddRange(environmentIds);

            if (ContainsPropertyWithValue(action, "roles"))
                target.Roles.AddRange(GetStrings(new [] { action.Properties["roles"] }));

            if (tenantIds.Any(x => !string.IsNullOrEmpty(x)))
            {
                // A tenant id makes the target usable for both tenanted and untenanted
                // deployments, not only tenanted ones.
                target.TenantedDeploymentParticipation = TenantedDeploymentMode.TenantedOrUntenanted;
                target.TenantIds.AddRange(tenantIds);
            }
        }

        protected DeploymentTarget BuildTarget(string spaceId, string name, Endpoint endpoint, string machinePolicyId)
        {
            return new DeploymentTarget(spaceId, name)
            {
                Endpoint = endpoint,
                MachinePolicyId = machinePolicyId,
            };
        }

        protected (bool Valid, IList<string> Errors) ValidateMessageForTarget(ScriptOutputAction action)
        {
            var containsName = ContainsPropertyWithValue(action, "name");
            var containsRoles = ContainsPropertyWithValue(action, "roles");
            // Both checks are reported together, so a message lacking both name and roles yields
            // both errors in that order.
            if (!containsName || !containsRoles)
            {
                var errors = new List<string>();
                if(!containsName)
                    errors.Add("Name is missing");
                if(!containsRoles)
                    errors.Add("Role is missing");
                return (false, errors);
            }
            return (true, new List<string>());
        }

        protected bool MachineIsScopedToEnvironmentOrTenant(DeploymentTarget machine, string environmentId, string tenantId)
        {
            var inCorrectEnvironment = machine.EnvironmentIds.Contains(environmentId);
            // A machine with no tenants matches any tenant id. Tenants [] with tenant T1 passes,
            // tenants [T2] with T1 fails, and the environment must match either way.
            var inCorrectTenant = !machine.TenantIds.Any() || machine.TenantIds.Contains(tenantId);
            return inCorrectEnvironment && inCorrectTenant;
        }
        
        protected void ValidateTargetIsType(DeploymentTarget deploymentTarget, CommunicationStyle communicationStyle)
        {
            // The error is logged before the throw, so it is recorded as well as raised.
            if (deploymentTarget.Endpoint.CommunicationStyle != communicationStyle)
            {
                var error = $"Target {deploymentTarget.Name} must be of type {communicationStyle}";
                logger.Error(error);
                throw new Exception(error);
            }
        }
        
        protected void ValidateEnvironmentSupportsDynamicInfrastructure(VariableDictionary variableDictionary)
        {
            // The check uses the environment id, while the exception text names the environment by
            // its name.
            if (!EnvironmentSupportsDynamicInfrastructure(variableDictionary[SpecialVariables.Environment.Id]))
                throw new Exception($"{variableDictionary[SpecialVariables.Environment.Name]} environment is not configured to allow dynamic infrastructure");
        }
    }
}
