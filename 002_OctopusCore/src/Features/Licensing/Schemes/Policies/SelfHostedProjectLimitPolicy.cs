/*
 * Enforces the license's project limit by counting enabled projects in the projects table. Apply
 * ranks the count against the limit as an error, a warning or info on the result builder.
 * CanSafelyAddProjects checks a prospective count before projects are created. The static GetUsage
 * is also called by the flexible combined policy, so its count feeds both limits.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedProjectLimitPolicy : ILicensingPolicy
    {
        private readonly IRawSqlQueryExecutor queryExecutor;

        public SelfHostedProjectLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var limit = resultBuilder.EffectiveLicenseKey.ProjectLimit;
            var usage = GetUsage(queryExecutor);

            // Branches run from most to least severe. With a limit of 10, usage 11 is an error, 10
            // is the "reached" warning and 9 is the "close" warning. Usage 8 is info because 8 is
            // not above 8.0.
            if (usage > limit.EffectiveLimit)
            {
                resultBuilder.AddLimitErrorAndPreventKeyActivities(limit, usage,
                    $"Your license allows {limit.EffectiveLimitDescription} active {"project".Plural(limit.EffectiveLimit)}. You currently have {usage} active {"project".Plural(usage)} which exceeds your license, and you will be prevented from performing key activities, like creating and deploying releases. Please upgrade your license. In the meantime you can temporarily disable some projects to get back up and running again.");
            }
            else if (usage == limit.EffectiveLimit)
            {
                resultBuilder.AddLimitWarning(limit, usage,
                    $"You have reached the limit of your license which allows {limit.EffectiveLimitDescription} active {"project".Plural(limit.EffectiveLimit)}. If you add another project you will exceed this limit you will be prevented from performing key activities, like creating and deploying releases.");
            }
            else if (usage > 0.8 * limit.EffectiveLimit)
            {
                resultBuilder.AddLimitWarning(limit, usage,
                    $"You are getting close to the limit of your license which allows {limit.EffectiveLimitDescription} active {"project".Plural(limit.EffectiveLimit)}. You currently have {usage} active {"project".Plural(usage)}. Once you exceed this limit you will be prevented from performing key activities, like creating and deploying releases.");
            }
            else
            {
                resultBuilder.AddLimitInfo(limit, usage,
                    $"Your license allows {limit.EffectiveLimitDescription} active {"project".Plural(limit.EffectiveLimit)}. You currently have {usage} active {"project".Plural(usage)}.");
            }
        }

        public bool CanSafelyAddProjects(LicenseCheckResultBuilder resultBuilder, int numberOfProjectsToAdd)
        {
            var projectsLimit = resultBuilder.EffectiveLicenseKey.ProjectLimit;
            // A missing or unlimited project limit lets any number of projects be added without
            // querying.
            if (projectsLimit == null || projectsLimit.IsUnlimited) return true;
            
            return GetUsage(queryExecutor, numberOfProjectsToAdd) <= projectsLimit.EffectiveLimit;
        }

        /// <summary>
        /// The table name is read once from the project mapping and reused by every count query.
        /// </summary>
        private static readonly string ProjectsTableName = new ProjectMap().TableName;

        public static int GetUsage(IRawSqlQueryExecutor queryExecutor, int numberOfProjectsToAdd = 0)
        {
            // Disabled projects are excluded, which is why disabling some projects brings usage
            // back under the limit.
            var enabledProjectsQuery = $"SELECT COUNT(*) FROM [{ProjectsTableName}] WHERE [IsDisabled] = 0";
            var enabledProjects = queryExecutor.ExecuteScalar<int>(enabledProjectsQuery);
            // The extra projects are added to the current count, so callers can test a total
            // before creating anything.
            var usage = enabledProjects + numberOfProjectsToAdd;
            return usage;
        }
    }
}
