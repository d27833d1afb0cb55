/*
 * Applies a change to the Enabled flag of the single Let's Encrypt configuration document. It
 * rejects container deployments first, then loads the document. It checks the requested flag
 * against the stored one, saves the updated document and returns it mapped to a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.LetsEncryptConfigurationMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Links;

namespace Octopus.Core.Features.LetsEncrypt
{
    public class ModifyLetsEncryptConfigurationCommandHandler : IHandleCommand<ModifyLetsEncryptConfigurationCommand, ModifyLetsEncryptConfigurationResponse>
    {
        private readonly IDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore;

        public ModifyLetsEncryptConfigurationCommandHandler(IDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore)
        {
            this.letsEncryptConfigurationStore = letsEncryptConfigurationStore;
        }

        public async Task<ModifyLetsEncryptConfigurationResponse> Handle(ModifyLetsEncryptConfigurationCommand command, CancellationToken cancellationToken)
        {
            if (OctopusApplication.IsRunningInContainer)
                throw new DomainException($"Let's Encrypt is not supported for CalvaDor running in containers. {OctoLink.Create("LetsEncryptIntegration")}");

            var model = await letsEncryptConfigurationStore.GetAsync(LetsEncryptConfiguration.SingletonId, cancellationToken);

            // Turning the flag on is refused here: stored false with requested true throws. Stored
            // true with requested false disables it, and stored true with requested true saves the
            // flag unchanged.
            if (command.Enabled && !model.Enabled)
                throw new DomainException("Cannot set the Enabled flag to true directly. It can only be done by creating a ConfigureLetsEncrypt task.");

            model.Enabled = command.Enabled;
            await letsEncryptConfigurationStore.Update(model, cancellationToken);
            // The response is built from the model just passed to Update, so it shows the values
            // that were saved.
            return new ModifyLetsEncryptConfigurationResponse(model.ToLetsEncryptConfigurationResource());
        }
    }
}
