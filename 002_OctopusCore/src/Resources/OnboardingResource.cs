/*
 * Message contract holding an optional list of onboarding tasks.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class OnboardingResource : Resource
    {
        public IList<OnboardingTaskResource>? Tasks { get; set; }
    }
}
