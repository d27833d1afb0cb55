/*
 * Enforces the license's project limit by counting projects in the database and comparing the
 * count with the effective license key's project limit. Apply turns the limit status into one
 * message on the shared result builder. That message runs from an info note under the limit up to
 * an error that blocks key activities once the limit is exceeded. The two CanSafely methods answer
 * whether a planned add or enable would push usage past the effective limit. All three go through
 * GetUsage, whose count includes disabled projects only when the limit says to count them.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class ProjectLimitPolicy : ILicensingPolicy
    {
        readonly IRawSqlQueryExecutor queryExecutor;

        public ProjectLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var effectiveLicenseKey = resultBuilder.EffectiveLicenseKey;
            var limit = effectiveLicenseKey.ProjectLimit;
            // Cloud-hosted keys are worded as a subscription and get the cloud visit message as
            // advice; every other key is worded as a license.
            var isCloudLicense = effectiveLicenseKey.Hosting == LicenseKey.HostEnvironment.OctopusCloud;
            var limitingSourceReference = isCloudLicense ? "subscription" : "license";
            // For a cloud key the advice is the visit message followed by "to", so the sentence
            // continues into "modify your subscription"; for any other key it is empty and only
            // the modify wording remains.
            var limitIncreaseAdvice = isCloudLicense ? $"{OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to" : string.Empty;

            // The count follows the limit's CountDisabled flag, so it is measured the same way the
            // limit is.
            var currentProjectCount = GetUsage(queryExecutor, limit.CountDisabled);

            // The noun form is chosen separately for the licensed limit and the current count,
            // because the two numbers can differ in plurality, e.g. a limit of 1 beside 3
            // projects.
            var licenseProjectDescription = "project".Plural(limit.LicensedLimit);
            var projectDescription = "project".Plural(currentProjectCount);

            // Each call adds exactly one message, picked by how the current count stands against
            // the limit. Only ExceedingLimit also prevents activities, and a status outside these
            // five cases adds nothing.
            switch (limit.GetLimitStatus(currentProjectCount))
            {
                case LimitStatus.ExceedingLimit:
                    resultBuilder.AddLimitErrorAndPreventActivities(
                        LicenseKey.CoreLicenseFeatureId,
                        limit,
                        currentProjectCount,
                        $"Your {limitingSourceReference} allows {limit.LicenseLimitDescription} {licenseProjectDescription}. You currently have {currentProjectCount} {projectDescription}, which exceeds your {limitingSourceReference} limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your {limitingSourceReference} limit or {limitIncreaseAdvice} modify your {limitingSourceReference}.");
                    break;

                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        limit,
                        currentProjectCount,
                        $"Your {limitingSourceReference} allows {limit.LicenseLimitDescription} {licenseProjectDescription}. You currently have {currentProjectCount} {projectDescription}, which exceeds your {limitingSourceReference} limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your {limitingSourceReference} limit or {limitIncreaseAdvice}  modify your {limitingSourceReference}.");
                    break;

                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        limit,
                        currentProjectCount,
                        $"You've reached your {limitingSourceReference}'s {limit.LicenseLimitDescription}-project limit. To increase your project limit, {limitIncreaseAdvice} modify your {limitingSourceReference}.");
                    break;

                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(
                        LicenseKey.CoreLicenseFeatureId,
                        limit,
                        currentProjectCount,
                        $"You're approaching your {limitingSourceReference}'s {limit.LicenseLimitDescription}-project limit. You currently have {currentProjectCount} {projectDescription}. To increase your project limit, {limitIncreaseAdvice} modify your {limitingSourceReference}.");
                    break;

                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(
                        LicenseKey.CoreLicenseFeatureId,
                        limit,
                        currentProjectCount,
                        $"Your {limitingSourceReference} allows {limit.LicenseLimitDescription} {licenseProjectDescription}. You currently have {currentProjectCount} {projectDescription}.");
                    break;
            }
        }

        /// <summary>
        /// A missing or unlimited project limit allows the addition without querying. Otherwise the
        /// planned number is added to the current count before it is compared with the effective
        /// limit, e.g. 9 counted projects plus 2 to add gives 11 to test.
        /// </summary>
        public bool CanSafelyAddProjects(LicenseCheckResultBuilder resultBuilder, int numberOfProjectsToAdd)
        {
            var projectLimit = resultBuilder.EffectiveLicenseKey.ProjectLimit;

            if (projectLimit == null || projectLimit.IsUnlimited)
            {
                return true;
            }

            var numberOfProjects = GetUsage(queryExecutor, projectLimit.CountDisabled, numberOfProjectsToAdd);
            return !projectLimit.IsExceedingEffectiveLimit(numberOfProjects);
        }

        public bool CanSafelyEnableProject(ProjectsLicenseLimit projectLimit)
        {
            if (projectLimit == null || projectLimit.IsUnlimited)
            {
                return true;
            }

            // The project being enabled is still a disabled row at this point, so whether it is
            // already in the count depends on the limit's rule.
            var numberOfProjects = GetUsage(queryExecutor, projectLimit.CountDisabled);

            // When counting disabled projects, SQL Server counts the project we're trying to enable, so no need to +1 here
            if (!projectLimit.CountDisabled)
            {
                numberOfProjects++;
            }

            return !projectLimit.IsExceedingEffectiveLimit(numberOfProjects);
        }

        /// <summary>
        /// Counts every Project row when disabled projects count toward the limit, otherwise only
        /// rows with IsDisabled = 0, then adds the planned extra projects. With 8 enabled, 2
        /// disabled and 1 to add, this returns 11 when disabled projects count and 9 when they do
        /// not.
        /// </summary>
        internal static int GetUsage(IRawSqlQueryExecutor queryExecutor, bool countDisabled, int numberOfProjectsToAdd = 0)
        {
            var whereClause = countDisabled
                ? string.Empty
                : $" WHERE [IsDisabled] = 0";

            var query = $"SELECT COUNT(*) FROM [{TableName.For<Project>()}]{whereClause}";
            return queryExecutor.ExecuteScalar<int>(query) + numberOfProjectsToAdd;
        }
    }
}
