/*
 * Licence limit for workers with presets for one worker and unlimited, created only through these
 * or Parse because the constructor is private.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class WorkersLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Workers";

        public static readonly WorkersLicenseLimit Empty = new WorkersLicenseLimit(null, 0);
        public static readonly WorkersLicenseLimit One = Parse("1");
        public static readonly WorkersLicenseLimit Unlimited = Parse(UnlimitedString);

        WorkersLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        private const int DefaultWorkersLimit = 1;

        public override string DisplayName => Name;

        /// <summary>
        /// No default is given to InterpretLimitValue, so a missing or unparsable value gives
        /// unlimited, and "1" gives a limit of one.
        /// </summary>
        public static WorkersLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new WorkersLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
