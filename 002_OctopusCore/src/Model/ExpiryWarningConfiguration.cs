/*
 * Holds a warning setting that pairs an event category to raise with a number of days before
 * expiry, both fixed at construction.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Model
{
    public class ExpiryWarningConfiguration
    {
        public ExpiryWarningConfiguration(EventCategory eventCategoryToRaise, int numberOfDaysBeforeExpiry)
        {
            // Only negative day counts throw ArgumentException; 0 and positive values are kept.
            if (numberOfDaysBeforeExpiry < 0)
                throw new ArgumentException($"'{nameof(numberOfDaysBeforeExpiry)}' must be greater than 0.", nameof(numberOfDaysBeforeExpiry));
            NumberOfDaysBeforeExpiry = numberOfDaysBeforeExpiry;
            EventCategoryToRaise = eventCategoryToRaise;
        }

        public int NumberOfDaysBeforeExpiry { get; }
        public EventCategory EventCategoryToRaise { get; }
    }
}
