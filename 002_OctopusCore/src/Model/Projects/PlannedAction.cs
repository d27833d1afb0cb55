/*
 * A plain data holder for one action in a planned step, filled by setters or by Json.NET
 * deserialization, with a free-form string context for the action.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.WorkerPools;
using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    public class PlannedAction
    {
        public PlannedAction()
        {
            // Context keys ignore case, so "Octopus.Key" and "octopus.key" name the same entry.
            Context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        
        public string ActionId { get; set; }
        public string Name { get; set; }
        public string ActionType { get; set; }
        public string Version { get; set; }
        public string MachineId { get; set; }
        /// <summary>
        /// Reuse makes Json.NET fill the dictionary made in the constructor, keeping its
        /// ignore-case comparer, instead of setting a new one; the private setter relies on this.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, string> Context { get; private set; }
        public bool IsPackageStep { get; set; }
        public bool IsRequired { get; set; }
        public WorkerPoolId WorkerPoolId { get; set; }
        public DeploymentActionCondition Condition { get; set; }
        public bool IsFromStepPackage { get; set; }
        public string TriggeringActionId { get; set; }
        public string TriggeringActionName { get; set; }
        public string ProcessTemplateConsumingActionName { get; set; }
    }
}
