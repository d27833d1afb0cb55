/*
 * A system-scoped command carrying the one performance value that can be changed, the default
 * dashboard render mode. Its handler copies that value onto the stored document.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Performance.MessageContracts
{
    [MessageContract]
    public class SetPerformanceConfigurationCommand : ICommand<SetPerformanceConfigurationCommand, SetPerformanceConfigurationResponse>, ISystemScoped
    {
        protected SetPerformanceConfigurationCommand()
        {
        }

        /// <summary>
        /// The handler assigns only this value, so the other members of the performance document
        /// keep their stored values.
        /// </summary>
        public SetPerformanceConfigurationCommand(DashboardRenderMode defaultDashboardRenderMode)
        {
            DefaultDashboardRenderMode = defaultDashboardRenderMode;
        }

        [Required]
        public DashboardRenderMode DefaultDashboardRenderMode { get; set; }
    }
}
