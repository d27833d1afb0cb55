/*
 * Licence limit for users, created only through Parse or the presets since the constructor is
 * private; a missing or unparsable value means unlimited, while Empty keeps a limit of 0.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class UsersLicenseLimit : LicenseLimit
    {
        public static readonly string Name = "Users";

        public static readonly UsersLicenseLimit Empty = new UsersLicenseLimit(null, 0);
        public static readonly UsersLicenseLimit Unlimited = Parse(UnlimitedString);

        UsersLicenseLimit(string? rawLimit, int limit, string? rawOverrun = null, int overrun = 0)
            : base(rawLimit, limit, rawOverrun, overrun)
        {
        }

        public override string DisplayName => Name;

        public static UsersLicenseLimit Parse(string? rawLimit, string? rawOverrun = null)
        {
            return new UsersLicenseLimit(rawLimit, InterpretLimitValue(rawLimit), rawOverrun, InterpretLimitOverrunValue(rawOverrun));
        }
    }
}
