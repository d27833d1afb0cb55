/*
 * Export model for RunbookProcess, linked to it by IsExportModelFor. The public constructor copies
 * the model's scalar values and copies Steps, ProcessTemplateUsages and ProcessOrder into new
 * lists, so adding or removing items on the model later leaves the export's lists unchanged. The
 * elements themselves are the same objects. The protected parameterless constructor is the one
 * Json.NET uses when reading an export.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Projects
{
    [IsExportModelFor(typeof(RunbookProcess))]
    public class RunbookProcessExport
    {
        [JsonConstructor]
        protected RunbookProcessExport()
        {
        }

        public RunbookProcessExport(RunbookProcess model)
        {
            SpaceId = model.SpaceId;
            ProjectId = model.ProjectId;
            Id = model.Id;
            OwnerId = model.OwnerId;
            IsFrozen = model.IsFrozen;
            Version = model.Version;
            Steps = model.Steps.ToList();
            ProcessTemplateUsages = model.ProcessTemplateUsages.ToList();
            ProcessOrder = model.ProcessOrder.ToList();
        }

        public CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId { get; set;
        }

        public CalvaDor.MessageContracts.Features.Projects.ProjectId ProjectId { get; set;
        }

        public RunbookProcessIdentifier Id { get; set;
        }

        public string OwnerId { get; set;
        }

        /// <summary>
        /// Include makes Json.NET write IsFrozen even when it is false, so the frozen state appears
        /// explicitly in every serialized export.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool IsFrozen { get; set;
        }

        public int Version { get; set;
        }

        public List<DeploymentStep> Steps { get; set;
        }

        public List<ProcessTemplateUsage> ProcessTemplateUsages { get; set;
        }

        public List<string> ProcessOrder { get; set;
        }
    }
}
