/*
 * A system-scoped command that carries the new server URI for
 * SetServerConfigurationCommandHandler. It is otherwise empty.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    [MessageContract]
    public class SetServerConfigurationCommand : ICommand<SetServerConfigurationCommand, SetServerConfigurationResponse>, ISystemScoped
    {
        protected SetServerConfigurationCommand()
        {
        }

        public SetServerConfigurationCommand(string serverUri)
        {
            ServerUri = serverUri;
        }

        /// <summary>
        /// AllowEmptyStrings lets an empty URI pass validation, while a null value still fails the
        /// Required check.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string ServerUri { get; set; }
    }
}
