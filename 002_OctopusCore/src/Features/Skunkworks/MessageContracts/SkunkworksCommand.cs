/*
 * A system-scoped command gated by the Skunkworks feature toggle. Its two optional flags choose
 * which feature toggle checks are asked for, and both default to false.
 */
#nullable enable
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Skunkworks.MessageContracts
{
    [FeatureToggle(typeof(SkunkworksFeatureToggle))]
    [MessageContract]
    public class SkunkworksCommand : ICommand<SkunkworksCommand, SkunkworksResponse>, ISystemScoped
    {
        [Optional]
        public bool ValidateInstanceFeatureToggle { get; set; }

        [Optional]
        public bool ValidateOctopusFeatureToggle { get; set; }
    }
}
