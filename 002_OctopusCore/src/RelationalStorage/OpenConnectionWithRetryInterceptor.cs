/*
 * Takes over opening SQL Server connections inside EF Core. For a SqlConnection, it opens the
 * connection itself through OpenWithRetry or OpenWithRetryAsync with the injected logger, then
 * returns Suppress. Any other connection type is left to EF Core with the incoming result
 * unchanged.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Octopus.Core.Persistence;
using Serilog;

namespace Octopus.Core.RelationalStorage;

public class OpenConnectionWithRetryInterceptor : IDbConnectionInterceptor
{
    private readonly ILogger logger;

    public OpenConnectionWithRetryInterceptor(ILogger logger)
    {
        this.logger = logger;
    }
    public InterceptionResult ConnectionOpening(System.Data.Common.DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    {
        if(connection is not SqlConnection sqlConnection)
            return result;
        
        sqlConnection.OpenWithRetry(logger);
        // Suppress tells EF Core the connection is already open; without it EF Core would try to
        // open it a second time.
        return InterceptionResult.Suppress();
    }

    public async ValueTask<InterceptionResult> ConnectionOpeningAsync(System.Data.Common.DbConnection connection, ConnectionEventData eventData, InterceptionResult result,
        CancellationToken cancellationToken = new CancellationToken())
    {
        if(connection is not SqlConnection sqlConnection)
            return result;
        
        await sqlConnection.OpenWithRetryAsync(logger, cancellationToken);
        return InterceptionResult.Suppress();
    }
}
