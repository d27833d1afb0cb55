/*
 * Reports deployments whose non-null TenantId matches no Tenant row; untenanted deployments are
 * excluded.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class OrphanedTenantDeploymentCheck : BoundedSqlQueryCheck
    {
        public OrphanedTenantDeploymentCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        public override string Description => "Orphaned tenanted deployments";

        protected override string Query => @"SELECT [Id], [Name], [TenantId] FROM [Deployment] WHERE [TenantId] IS NOT NULL AND [TenantId] NOT IN (SELECT [Id] FROM [Tenant])";

        protected override string Map(IDataReader dr)
        {
            // Doubled braces print literally, so a row gives e.g. The deployment {Id: 'X', Name:
            // 'Y'} belongs to Tenant Id 'Z' which does not exist.
            return $"The deployment {{Id: '{dr[0]}', Name: '{dr[1]}'}} belongs to Tenant Id '{dr[2]}' which does not exist.";
        }
    }
}
