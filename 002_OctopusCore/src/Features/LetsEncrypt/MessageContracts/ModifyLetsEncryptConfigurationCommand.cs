/*
 * Command message for changing the Let's Encrypt configuration, carrying only the required Enabled
 * flag. Its handler accepts true only when the stored configuration is already enabled.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class ModifyLetsEncryptConfigurationCommand :
        ICommand<ModifyLetsEncryptConfigurationCommand, ModifyLetsEncryptConfigurationResponse>, ISystemScoped
    {
        protected ModifyLetsEncryptConfigurationCommand()
        {
        }

        public ModifyLetsEncryptConfigurationCommand(bool enabled)
        {
            Enabled = enabled;
        }

        [Required]
        public bool Enabled { get; set; }
    }
}
