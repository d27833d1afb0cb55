/*
 * Flat record of one deployment of a release: its environment, optional tenant and creation time,
 * plus the state of its server task. DeploymentSummaryService fills it either from a database join
 * or from already loaded deployment items.
 */
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using System;

namespace Octopus.Core.Model.Lifecycles
{
    public class DeploymentSummary
    {
        /// <summary>
        /// Taken from the joined server task rather than from the deployment row, so it reflects
        /// the task's state when the summary was built.
        /// </summary>
        public ServerTaskState TaskState { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public DeploymentId DeploymentId { get; set; }
        public ReleaseId ReleaseId { get; set; }
        public TenantId? TenantId { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
