/*
 * Combines the project, user and target limits of the license key into one shared allowance and
 * checks the summed usage of all three kinds against it. Apply and the CanSafelyAdd methods both
 * build the limit through GetEffectiveFlexibleLimit and the usage through GetUsage. GetUsage runs
 * the static counting queries of the project, user and target policies through the one query
 * executor. Apply reports an error, a warning or info on the builder, while the CanSafelyAdd
 * methods only answer whether the total would still fit after adding more.
 */
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedFlexibleProjectUserTargetLimitPolicy : ILicensingPolicy
    {
        private readonly IRawSqlQueryExecutor queryExecutor;

        public SelfHostedFlexibleProjectUserTargetLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var limit = GetEffectiveFlexibleLimit(resultBuilder.EffectiveLicenseKey);
            var (usage, usageDescription) = GetUsage();

            // Usage above the combined limit is an error and usage above 80 percent of it is a
            // warning. With a combined limit of 60, usage 61 is an error, 49 to 60 warn, and 48 or
            // less is info.
            if (usage > limit.EffectiveLimit)
            {
                resultBuilder.AddLimitErrorAndPreventKeyActivities(limit, usage,
                    $"This flexible license allows you to have a total of {limit.EffectiveLimitDescription} active '{"thing".Plural(limit.EffectiveLimit)}'. {usageDescription}");
            }
            else if (usage > 0.8 * limit.EffectiveLimit)
            {
                resultBuilder.AddLimitWarning(limit, usage,
                    $"You are getting close to the limit of this flexible license which allows you to have a total of {limit.EffectiveLimitDescription} active '{"thing".Plural(limit.EffectiveLimit)}'. {usageDescription}");
            }
            else
            {
                resultBuilder.AddLimitInfo(limit, usage, usageDescription);
            }
        }

        public bool CanSafelyAddProjects(LicenseCheckResultBuilder resultBuilder, int numberOfProjectsToAdd)
        {
            return CanSafelyAddThings(resultBuilder, numberOfProjectsToAdd);
        }

        public bool CanSafelyAddUser(LicenseCheckResultBuilder resultBuilder, Model.Users.User newUserToAdd)
        {
            // A null user adds nothing, so the check only tests whether current usage already
            // fits.
            return CanSafelyAddThings(resultBuilder, newUserToAdd == null ? 0 : 1);
        }

        public bool CanSafelyAddTargets(LicenseCheckResultBuilder resultBuilder, int numberOfTargetsToAdd)
        {
            return CanSafelyAddThings(resultBuilder, numberOfTargetsToAdd);
        }

        private bool CanSafelyAddThings(LicenseCheckResultBuilder resultBuilder, int numberOfThingsToAdd)
        {
            var limit = GetEffectiveFlexibleLimit(resultBuilder.EffectiveLicenseKey);
            // An unlimited combined limit passes without running any count queries.
            if (limit.IsUnlimited) return true;

            // The extra count is folded into usage. With a limit of 60 and usage 58, adding 2
            // gives 60 and passes, while adding 3 gives 61 and fails.
            var (usage, _) = GetUsage(numberOfThingsToAdd);
            return usage <= limit.EffectiveLimit;
        }

        /// <summary>
        /// Usage is the sum of three separate counts, each from its own query, plus the optional
        /// extra things. The description lists each part so the user can see which kind drives the
        /// total.
        /// </summary>
        private (int usage, string usageDescription) GetUsage(int numberOfThingsToAdd = 0)
        {
            var projectUsage = SelfHostedProjectLimitPolicy.GetUsage(queryExecutor);
            var userUsage = SelfHostedUserLimitPolicy.GetUsage(queryExecutor);
            var targetUsage = TargetLimitUsageCalculator.GetUsage(queryExecutor);

            var usage = projectUsage + userUsage + targetUsage + numberOfThingsToAdd;
            var usageDescription = $"You currently have a total of {usage} active '{"thing".Plural(usage)}'. (" +
                                   $"{projectUsage} active {"project".Plural(projectUsage)}, " +
                                   $"{targetUsage} active {"target".Plural(targetUsage)}, and " +
                                   $"{userUsage} active {"user".Plural(userUsage)}).";

            if (numberOfThingsToAdd > 0)
            {
                usageDescription
                    = $"{usageDescription} We also added {numberOfThingsToAdd} extra {"thing".Plural(numberOfThingsToAdd)} as a test.";
            }

            return (usage, usageDescription);
        }

        /// <summary>
        /// Any unlimited kind is replaced by the largest finite limit among the three, then all
        /// three are summed. Projects 10, users unlimited and targets 25 give a maximum of 25 and a
        /// combined limit of 10 + 25 + 25 = 60.
        /// </summary>
        internal static FlexibleProjectUserTargetLicenseLimit GetEffectiveFlexibleLimit(LicenseKey licenseKey)
        {
            var limits = new[] {licenseKey.ProjectLimit, licenseKey.UserLimit, licenseKey.TargetLimit};

            // Only when all three kinds are unlimited is the combined limit unlimited.
            if (limits.All(l => l.IsUnlimited))
                return FlexibleProjectUserTargetLicenseLimit.Unlimited;

            var maxValue = limits.Where(l => !l.IsUnlimited).Max(l => l.EffectiveLimit);
            var projectsLimit = licenseKey.ProjectLimit.IsUnlimited
                ? maxValue
                : licenseKey.ProjectLimit.EffectiveLimit;
            var usersLimit = licenseKey.UserLimit.IsUnlimited
                ? maxValue
                : licenseKey.UserLimit.EffectiveLimit;
            var targetsLimit = licenseKey.TargetLimit.IsUnlimited
                ? maxValue
                : licenseKey.TargetLimit.EffectiveLimit;

            var combinedLimit = projectsLimit + usersLimit + targetsLimit;
            return new FlexibleProjectUserTargetLicenseLimit(combinedLimit);
        }

        /// <summary>
        /// Limit type carrying the combined total, with a fixed display name so results show it as
        /// the sum of the three kinds.
        /// </summary>
        internal class FlexibleProjectUserTargetLicenseLimit : LicenseLimit
        {
            public static readonly string Name = "Projects + Users + Targets";
            public static readonly FlexibleProjectUserTargetLicenseLimit Unlimited = new FlexibleProjectUserTargetLicenseLimit(UnlimitedValue);
            public FlexibleProjectUserTargetLicenseLimit(int effectiveLimit) : base(null, effectiveLimit) { }
            public override string DisplayName => Name;
        }
    }
}
