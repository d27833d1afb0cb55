/*
 * Base for numeric licence limits. Each subclass feeds raw licence strings through
 * InterpretLimitValue and InterpretLimitOverrunValue, and the constructor validates the results
 * and keeps both the raw and the interpreted values. The effective limit is the licensed limit
 * plus the overrun, or int.MaxValue when the limit is unlimited. GetLimitWarning grades a usage
 * count against the licensed limit only. GetLimitStatus also uses the effective limit, to tell a
 * count in the overrun from one beyond it.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public abstract class LicenseLimit
    {
        /// <summary>
        /// ApproachingLimitThreshold and FirstWarningLimitThreshold are both 0.8; the Text
        /// constants give the warning thresholds as percentages for display.
        /// </summary>
        public const double ApproachingLimitThreshold = 0.8;
        public const double FirstWarningLimitThreshold = 0.8;
        public const double SecondWarningLimitThreshold = 0.9;
        public const double ThirdWarningLimitThreshold = 0.95;
        public const string FirstWarningLimitThresholdText = "80";
        public const string SecondWarningLimitThresholdText = "90";
        public const string ThirdWarningLimitThresholdText = "95";

        public static readonly string UnlimitedString = "Unlimited";

        /// <summary>
        /// Unlimited is stored as int.MaxValue, so the threshold checks below need no separate
        /// branch for it.
        /// </summary>
        public static readonly int UnlimitedValue = int.MaxValue;
        public abstract string DisplayName { get; }

        /// <summary>
        /// Rejects a negative limit or overrun, a pair whose sum would overflow int, and any
        /// overrun on an unlimited limit, so the plain addition for EffectiveLimit is sound.
        /// </summary>
        protected LicenseLimit(string rawLicensedLimit, int licensedLimit, string? rawOverrun = null, int overrun = 0)
        {
            if (licensedLimit < 0)
                throw new ArgumentOutOfRangeException($"We don't support licensing limits < 0, you have provided {licensedLimit}")
                    .WithData("LicensedLimit", licensedLimit);

            if (overrun < 0)
                throw new ArgumentOutOfRangeException($"We don't support licensing limit overrun < 0, you have provided {overrun}")
                    .WithData("LicensedLimitOverrun", overrun);

            if (licensedLimit.AddingValueWillCauseOverflow(overrun))
                throw new DomainException(
                    "Combining the provided limit and overrun values will cause an integer overflow. It is our fault and we want to fix the problem. Can you please send the entire license text to support@licensing.example?")
                    .WithData("LicensedLimit", licensedLimit)
                    .WithData("LicensedLimitOverrun", overrun);

            if (licensedLimit == UnlimitedValue && overrun > 0)
                throw new DomainException("We don't support licensing limit overrun on unlimited limits").WithData("LicensedLimit", licensedLimit).WithData("LicensedLimitOverrun", overrun);

            RawLimit = rawLicensedLimit;
            LicensedLimit = licensedLimit;
            RawOverrun = rawOverrun;
            Overrun = overrun;

            if (LicensedLimit == UnlimitedValue)
            {
                EffectiveLimit = UnlimitedValue;
            }
            else
            {
                EffectiveLimit = LicensedLimit + Overrun;
            }
        }

        public string? RawOverrun { get; }
        public int Overrun { get; }
        public string? RawLimit { get; }
        public int EffectiveLimit { get; }
        public int LicensedLimit { get; }
        public string EffectiveLimitDescription => EffectiveLimit == UnlimitedValue ? UnlimitedString : EffectiveLimit.ToString();

        public string LicenseLimitDescription => LicensedLimit == UnlimitedValue ? UnlimitedString : LicensedLimit.ToString();

        public bool IsUnlimited => LicensedLimit == UnlimitedValue;

        public bool HasRawValueFromLicense => !string.IsNullOrWhiteSpace(RawLimit);

        public bool HasRawOverrunValueFromLicense => !string.IsNullOrWhiteSpace(RawOverrun);


        /// <summary>
        /// Null or unparsable text falls back to defaultValue, or to unlimited when none is given.
        /// "Unlimited" in any letter case, 0 and int.MaxValue also become unlimited. A negative
        /// number such as "-3" passes through and the constructor then throws.
        /// </summary>
        protected static int InterpretLimitValue(string? rawLimitValue, int? defaultValue = null)
        {
            if (rawLimitValue != null)
            {
                if (string.Equals(rawLimitValue, UnlimitedString, StringComparison.OrdinalIgnoreCase))
                    return UnlimitedValue;

                if (int.TryParse(rawLimitValue, out var value))
                {
                    switch (value)
                    {
                        case 0:
                        case int.MaxValue:
                            return UnlimitedValue;
                        default:
                            return value;
                    }
                }
            }

            return defaultValue ?? UnlimitedValue;
        }

        protected static int InterpretLimitOverrunValue(string? rawOverrunValue)
        {
            // A missing or unparsable overrun counts as 0; a negative number is returned as is and
            // the constructor rejects it.
            return int.TryParse(rawOverrunValue, out var value) ? value : 0;
        }

        public LimitWarningStatus GetLimitWarning(int count)
        {
            var warningLevel = LimitWarningStatus.UnderLimit;
            // Each later check overwrites the earlier level; for a limit of 20, counts 16, 18, 19
            // and 20 give first warning, second warning, third warning and at limit.
            if (count >= LicensedLimit * FirstWarningLimitThreshold) warningLevel = LimitWarningStatus.FirstWarning;
            if (count >= LicensedLimit * SecondWarningLimitThreshold) warningLevel = LimitWarningStatus.SecondWarning;
            if (count >= LicensedLimit * ThirdWarningLimitThreshold) warningLevel = LimitWarningStatus.ThirdWarning;

            if (count >= LicensedLimit) warningLevel = LimitWarningStatus.AtLimit;

            return warningLevel;
        }

        public LimitStatus GetLimitStatus(int count)
        {
            var status = LimitStatus.UnderLimit;
            if (count >= LicensedLimit * ApproachingLimitThreshold) status = LimitStatus.AlmostAtLimit;
            if (count == LicensedLimit) status = LimitStatus.AtLimit;
            // With limit 10 and overrun 2 (effective 12): 8 is almost at limit, 10 is at limit, 11
            // and 12 are in overrun, and 13 is exceeding. With no overrun, 11 goes straight to
            // exceeding.
            if (LicensedLimit < count && count <= EffectiveLimit) status = LimitStatus.InOverrun;
            if (count > EffectiveLimit) status = LimitStatus.ExceedingLimit;

            return status;
        }
    }
}
