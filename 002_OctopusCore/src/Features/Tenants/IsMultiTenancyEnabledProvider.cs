/*
 * Decides once per instance whether multi-tenancy is in use. It is on when any tenant exists or
 * any tag set is scoped to tenants. The check runs lazily in a unit of work on first request, and
 * every later caller awaits the same cached result.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tenants;

public class IsMultiTenancyEnabledProvider : IIsMultiTenancyEnabledProvider
{
    private readonly AsyncLazy<bool> lazyValue;
    
    public IsMultiTenancyEnabledProvider(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        // The token given to IsMultiTenancyEnabled is never passed on. Tenants created later do
        // not change the cached answer.
        lazyValue = new AsyncLazy<bool>(() => GetValue(unitOfWorkExecutor, CancellationToken.None));
    }
    
    public async Task<bool> IsMultiTenancyEnabled(CancellationToken cancellationToken)
    {
        return await lazyValue.Task;
    }

    private static async Task<bool> GetValue(IUnitOfWorkExecutor unitOfWorkExecutor, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, bool>(async (queryExecutor, ct) =>
        {
            var asUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();
            // Tenants are checked first, so the tag set query runs only when no tenant exists.
            if(await asUserWithAllPermissions.Query<Tenant>().AnyAsync(ct))
                return true;
            if(await asUserWithAllPermissions.Query<TagSet>().Where(t => t.Scopes.Contains(TagSetScopes.Tenant)).AnyAsync(ct))
                return true;
            return false;
        }, cancellationToken);
    }
}
