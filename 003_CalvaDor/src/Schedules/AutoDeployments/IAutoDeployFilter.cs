using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace CalvaDor.Schedules.AutoDeployments
{
    /// <summary>
    ///   <para>
    ///     An <see cref="IAutoDeployFilter" /> takes an <see cref="IDocument" /> and indicates
    ///     whether the document is applicable in the current context.
    ///   </para>
    ///   <para>
    ///     A typical context might be the document (for example an <see cref="Octopus.Core.Model.AutoDeploy.AutoDeployItem" />)
    ///     and the database instance its data is stored in.
    ///   </para>
    /// </summary>
    public interface IAutoDeployFilter
    {
        /// <summary>
        /// True when the machine should receive the deployment described by the item.
        /// </summary>
        bool IsAutoDeployMachineApplicableToAutoDeployItem(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem);
        /// <summary>
        /// Returns the project's triggers that apply to this machine in the given environment.
        /// </summary>
        IEnumerable<ProjectTrigger> FilterMatchingProjectTriggers(string projectId, string environmentId, AutoDeployMachine autoDeployMachine);
    }
}
