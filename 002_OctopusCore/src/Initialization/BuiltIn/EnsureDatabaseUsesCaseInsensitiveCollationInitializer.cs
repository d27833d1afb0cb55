/*
 * Stops startup when the database uses a case-sensitive collation. It asks SQL Server for the
 * current database's collation name and requires that name to contain "_CI_". It opens its own
 * connection from the connection string provider rather than using the store argument.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.RelationalStorage;
using Octopus.Shared;

namespace Octopus.Core.Initialization.BuiltIn;

public class EnsureDatabaseUsesCaseInsensitiveCollationInitializer : IInitializeRelationalStore
{
    readonly ISqlConnectionStringProvider connectionStringProvider;
    const string CollationQuery = "SELECT DATABASEPROPERTYEX(DB_NAME(), 'Collation')";

    public EnsureDatabaseUsesCaseInsensitiveCollationInitializer(ISqlConnectionStringProvider connectionStringProvider)
    {
        this.connectionStringProvider = connectionStringProvider;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // The connection and command are both disposed asynchronously when the method exits.
        await using var connection = new SqlConnection(connectionStringProvider.GetConnectionString(null));
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand(CollationQuery, connection);
        // The scalar result is cast to string and trimmed, and the null-forgiving operator assumes
        // the query returns a value.
        var dbCollation = ((string)(await command.ExecuteScalarAsync(cancellationToken)))!.Trim();

        // The match is an ordinal text search, so SQL_Latin1_General_CP1_CI_AS passes while a name
        // containing _CS_ throws.
        if (!dbCollation.Contains("_CI_"))
        {
            throw new ControlledFailureException($"The database uses a case-sensitive collation: '{dbCollation}', a case-insensitive collation (one which has a name containing '_CI_') must be used.");
        }
    }
}
