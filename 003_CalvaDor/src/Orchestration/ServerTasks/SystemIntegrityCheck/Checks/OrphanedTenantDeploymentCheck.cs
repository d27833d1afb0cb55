/*
 * Reports deployments tied to a TenantId with no Tenant row. Untenanted deployments are excluded
 * by the IS NOT NULL filter. The doubled braces in Map print literal braces around the id and
 * name.
 */
using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class OrphanedTenantDeploymentCheck : BoundedSqlQueryCheck
{
    public override string Description => "Orphaned tenanted deployments";

    protected override string Query => @"SELECT [Id], [Name], [TenantId] FROM [Deployment] WHERE [TenantId] IS NOT NULL AND [TenantId] NOT IN (SELECT [Id] FROM [Tenant])";

    protected override string Map(IDataReader dr) => $"The deployment {{Id: '{dr[0]}', Name: '{dr[1]}'}} belongs to Tenant Id '{dr[2]}' which does not exist.";
}
