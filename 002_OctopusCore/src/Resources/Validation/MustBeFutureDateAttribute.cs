/*
 * Validation attribute that rejects DateTimeOffset values earlier than the current UTC time, using
 * a fixed message.
 */
using System;

namespace Octopus.Core.Resources.Validation
{
    public class MustBeFutureDateAttribute : OctopusValidationAttribute
    {
        public MustBeFutureDateAttribute() : base(DefaultMessage)
        {
        }

        const string DefaultMessage = "Please set a date in the future.";

        public override bool IsValid(object value)
        {
            if (value is DateTimeOffset dateTimeOffset)
            {
                // Both sides are compared in UTC. A value equal to now passes, and null or any
                // non-DateTimeOffset value passes.
                return dateTimeOffset.ToUniversalTime() >= DateTimeOffset.UtcNow;
            }
            return true;
        }
    }
}
