/*
 * Licence limit for tasks with a public constructor; Parse maps a missing or unparsable raw value
 * to unlimited, while Empty keeps a limit of 0 because it skips interpretation.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class TaskLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Tasks";

        public static readonly TaskLicenseLimit Empty = new TaskLicenseLimit(null, 0);
        public static readonly TaskLicenseLimit Unlimited = Parse(UnlimitedString);

        public TaskLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        public override string DisplayName => Name;

        public static TaskLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new TaskLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
