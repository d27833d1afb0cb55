using System.Collections.Generic;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model
{
    /// <summary>
    /// Indicates that a class will assist with the <see cref="Octopus.Core.Model.Activities.DeploymentActionMessageLogger"/> be able
    /// to see all related activity logs when viewing out of process logs.  For an example, see <see cref="Octopus.Core.Model.Projects.DeploymentStep"/>
    /// </summary>
    public interface IHaveActivityLogs
    {
        /// <summary>
        /// Used to collect every activity log related to the entity.
        /// </summary>
        IEnumerable<CorrelationId> CorrelationIds { get; }
    }
}
