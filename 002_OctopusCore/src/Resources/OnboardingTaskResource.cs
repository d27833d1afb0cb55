/*
 * An onboarding task with category, name, two state flags and a sort order.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    public class OnboardingTaskResource : INamedResource
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsComplete { get; set; }
        public int SortOrder { get; set; }

        public override string ToString()
        {
            // Enabled tasks read Complete or Incomplete and disabled ones Not Enabled whatever
            // IsComplete is, e.g. "Setup:Add target Incomplete".
            return $"{Category}:{Name} {(IsEnabled ? IsComplete ? "Complete" : "Incomplete" : "Not Enabled")}";
        }
    }
}
