/*
 * Counts projects with a raw SQL query and lets the license key's project limit turn that count
 * into a warning level.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class ProjectLicenseUsageWarningCalculator : ILicenseUsageWarningCalculator
    {
        readonly IRawSqlQueryExecutor sqlQueryExecutor;

        public ProjectLicenseUsageWarningCalculator(IRawSqlQueryExecutor sqlQueryExecutor)
        {
            this.sqlQueryExecutor = sqlQueryExecutor;
        }

        public string Name => "Project";

        int GetUsage(bool countDisabled)
        {
            // When the limit does not count disabled projects, the filter keeps only rows with
            // IsDisabled = 0. Otherwise every project row is counted.
            var extraWhere = countDisabled ? string.Empty : " WHERE [IsDisabled] = 0";
            return sqlQueryExecutor.ExecuteScalar<int>("SELECT COUNT(*) FROM [" + TableName.For<Project>() + "]" + extraWhere);
        }

        public LimitWarningStatus GetLimitWarning(LicenseKey licenseKey)
        {
            var usage = GetUsage(licenseKey.ProjectLimit.CountDisabled);
            return licenseKey.ProjectLimit.GetLimitWarning(usage);
        }
    }
}
