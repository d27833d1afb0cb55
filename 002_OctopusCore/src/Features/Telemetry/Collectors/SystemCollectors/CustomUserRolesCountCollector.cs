using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class CustomUserRolesCountCollector : ISystemTelemetryCollector
{
    private readonly IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore;

    public CustomUserRolesCountCollector(IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore)
    {
        this.userRoleDocumentStore = userRoleDocumentStore;
    }
        
    public string TelemetryKey => "customuserroles";

    /// <summary>
    /// Counts the user roles in the store under system context that can be deleted; built-in roles
    /// cannot be, so they are left out.
    /// </summary>
    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        var count = await userRoleDocumentStore.ForSystemContext().Query().Where(r => r.CanBeDeleted).CountAsync(cancellationToken);
        return new KeyValuePair<string, dynamic?>(TelemetryKey, count);
    }
}
