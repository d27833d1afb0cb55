/*
 * Builds a flat export snapshot of a DeploymentProcess for Newtonsoft serialisation, marked as the
 * export model for that type. The public constructor copies the scalar fields and puts each
 * sequence into a new List. Later changes to the model's collections do not alter these lists,
 * though the step and usage objects inside them are the same instances. Newtonsoft uses the
 * protected parameterless constructor when reading an export back.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Projects
{
    [IsExportModelFor(typeof(DeploymentProcess))]
    public class DeploymentProcessExport
    {
        [JsonConstructor]
        protected DeploymentProcessExport()
        {
        }

        public DeploymentProcessExport(DeploymentProcess model)
        {
            Id = model.Id;
            SpaceId = model.SpaceId;
            OwnerId = model.OwnerId;
            IsFrozen = model.IsFrozen;
            Version = model.Version;
            Steps = model.Steps.ToList();
            ProcessTemplateUsages = model.ProcessTemplateUsages.ToList();
            ProcessOrder = model.ProcessOrder.ToList();
        }
        public DeploymentProcessIdentifier Id { get; set; }
        public string OwnerId { get; set; }
        /// <summary>
        /// With Ignore, a false value is left out of the written JSON and reads back as false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsFrozen { get; set; }
        public int Version { get; set; }

        // Added to DeploymentProcess in 2024.4
        public CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId { get; set; }
        public List<DeploymentStep> Steps { get; set; }
        public List<ProcessTemplateUsage> ProcessTemplateUsages { get; set; }
        public List<string> ProcessOrder { get; set; }
    }
}
