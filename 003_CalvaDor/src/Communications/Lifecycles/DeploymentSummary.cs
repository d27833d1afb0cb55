/*
 * Flat record pairing one deployment's ids and creation time with its server task's state.
 */
using System;
using Octopus.Core.Resources;

namespace CalvaDor.Communications.Lifecycles
{
    public class DeploymentSummary
    {
        public TaskState TaskState { get; set; }
        public string EnvironmentId { get; set; }
        public string DeploymentId { get; set; }
        public string ReleaseId { get; set; }
        public string TenantId { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
