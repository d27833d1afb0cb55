/*
 * Reports whether one of two test feature toggles is on and returns the answer as a text message.
 * The command's flags choose which toggle is read, and the instance toggle takes priority.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Skunkworks.MessageContracts;

namespace Octopus.Core.Features.Skunkworks
{
    public class SkunkworksCommandHandler : IHandleCommand<SkunkworksCommand, SkunkworksResponse>
    {
        readonly SkunkworksFeatureToggle featureToggle;
        readonly SkunkworksOctopusFeatureToggle octopusFeatureToggle;

        public SkunkworksCommandHandler(SkunkworksFeatureToggle featureToggle, SkunkworksOctopusFeatureToggle octopusFeatureToggle)
        {
            this.featureToggle = featureToggle;
            this.octopusFeatureToggle = octopusFeatureToggle;
        }

        public async Task<SkunkworksResponse> Handle(SkunkworksCommand command, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // This check runs first, so a command with both flags set reports only the instance
            // toggle, for example "InstanceFeatureToggle Enabled".
            if (command.ValidateInstanceFeatureToggle)
            {
                var enabled = featureToggle.IsEnabled;
                return new SkunkworksResponse("InstanceFeatureToggle " + (enabled ? "Enabled" : "Disabled"));
            }

            if (command.ValidateOctopusFeatureToggle)
            {
                // This toggle's state is read asynchronously and honours the cancellation token,
                // unlike the instance toggle's synchronous IsEnabled property.
                var enabled = await octopusFeatureToggle.IsEnabled(cancellationToken);
                return new SkunkworksResponse("OctopusFeatureToggle " + (enabled ? "Enabled" : "Disabled"));
            }

            // Reached when neither flag is set.
            return new SkunkworksResponse("Did not validate any feature toggles");
        }
    }
}
