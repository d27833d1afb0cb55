/*
 * Validates a KubernetesTentacleEndpoint by handing its TentacleEndpointConfiguration to the
 * polling or listening validator, chosen by the configuration's runtime type.
 */
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;

namespace Octopus.Core.Validation
{
    public class KubernetesTentacleEndpointValidator : AbstractValidator<KubernetesTentacleEndpoint>
    {
        public KubernetesTentacleEndpointValidator()
        {
            // The type test guards the cast below; a configuration of neither type, or null, gets
            // no rules.
            When(x => x.TentacleEndpointConfiguration is IPollingTentacleEndpoint, () =>
            {
                RuleFor(x => (IPollingTentacleEndpoint)x.TentacleEndpointConfiguration).SetValidator(new PollingTentacleEndpointValidator());
            });

            When(x => x.TentacleEndpointConfiguration is IListeningTentacleEndpoint, () =>
            {
                RuleFor(x => (IListeningTentacleEndpoint)x.TentacleEndpointConfiguration).SetValidator(new ListeningTentacleEndpointValidator());
            });
        }
    }
}
