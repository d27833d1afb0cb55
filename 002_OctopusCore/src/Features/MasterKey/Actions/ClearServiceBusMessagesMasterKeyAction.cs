/*
 * Empties the service bus message tables in the NSB schema when the master key is reset or
 * rotated, and reports how many rows were removed. Reset and Rotate both call
 * ClearServiceBusMessages. It walks a fixed list of twelve tables: six endpoint names, each
 * expanded into a main table and a ".Delayed" table. For each table, TruncateTable counts the rows
 * and truncates only when the count is above zero. Each table that had rows becomes a
 * ClearedNServiceBusTable entry in the result's rotations, and all statements run on the
 * provider's single write transaction.
 */
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.MasterKey;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ClearServiceBusMessagesMasterKeyAction : IMasterKeyAction
{
    private readonly IMasterKeyTransactionProvider transactionProvider;
    private readonly ILogger logger;

    public ClearServiceBusMessagesMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, ILogger logger)
    {
        this.transactionProvider = transactionProvider;
        this.logger = logger;
    }

    public async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
        => await ClearServiceBusMessages(cancellationToken);

    public async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
        => await ClearServiceBusMessages(cancellationToken);

    async Task<MasterKeyActionResult> ClearServiceBusMessages(CancellationToken cancellationToken)
    {
        logger.Information("Clearing service bus message tables...");

        // The write transaction is fetched once and shared by all twelve count and truncate
        // statements.
        var transaction = transactionProvider.WriteTransaction;

        var total = 0;
        var rotations = new List<IMasterKeyActionRotation>();

        foreach (var table in NsbTables)
        {
            var count = await TruncateTable(transaction, table, cancellationToken);
            // Empty tables are not logged and not added to the rotations, so the result lists only
            // tables that actually lost rows.
            if (count <= 0)
                continue;

            logger.Information("Truncated {Table} table, {Count} rows removed", table, count);
            total += count;
            rotations.Add(new ClearedNServiceBusTable(table));
        }

        // The total is the sum of the counts taken before each truncate. For example, 3 rows in
        // CoreEndpoint and 2 in CoreEndpoint.Delayed give 5. The NServiceBusMessages marker type
        // is the result's type key.
        var result = new MasterKeyActionResult(typeof(NServiceBusMessages), total);
        result.Rotations.AddRange(rotations);
        return result;
    }

    async Task<int> TruncateTable(IRawRelationalTransaction transaction, NsbTable table, CancellationToken cancellationToken)
    {
        // The table text comes from NsbTable.ToString, so the statement reads, for example, SELECT
        // COUNT(*) FROM [NSB].[CoreEndpoint]. The count read here is the value returned and
        // summed.
        var count = await transaction.DbContext.Database.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {table}", cancellationToken);
        if (count > 0)
            await transaction.DbContext.Database.ExecuteNonQueryAsync($"TRUNCATE TABLE {table}", cancellationToken);

        return count;
    }

    /// <summary>
    /// Each name is both a main table name and the prefix of its delayed table.
    /// </summary>
    public static readonly NsbEndpoint[] NsbEndpoints = [
        new("CoreEndpoint"),
        new("ExecutionsEndpoint"),
        new("AtMostOnceExecutionsEndpoint"),
        new("LowDbUsageExecutionsEndpoint"),
        new("MessageBusEndpoint"),
        new("LongRunningNetworkBoundAtMostOnceEndpoint")
    ];

    /// <summary>
    /// The list is built once as an array, with each endpoint's main table followed directly by its
    /// delayed table.
    /// </summary>
    static readonly IEnumerable<NsbTable> NsbTables = NsbEndpoints
        .SelectMany(endpoint => new[]
        {
            new NsbTable(endpoint),
            new NsbTable(endpoint, Delayed: true)
        })
        .ToArray();

    public record NsbEndpoint(string Name);

    record NsbTable(NsbEndpoint Endpoint, bool Delayed = false)
    {
        /// <summary>
        /// For example, CoreEndpoint with Delayed set gives "CoreEndpoint.Delayed". The brackets
        /// added in ToString keep the dot inside one identifier: [NSB].[CoreEndpoint.Delayed].
        /// </summary>
        public string TableName => Delayed
            ? Endpoint.Name + ".Delayed"
            : Endpoint.Name;

        public override string ToString() => $"[NSB].[{TableName}]";
    }

    class NServiceBusMessages;

    /// <summary>
    /// Name and Id both hold the bracketed, schema-qualified table name, and RuntimeType is always
    /// "NsbTable". Because Name is never null, ToString returns Name.
    /// </summary>
    class ClearedNServiceBusTable(NsbTable table) : IMasterKeyActionRotation
    {
        public string RuntimeType { get; } = "NsbTable";
        public string? Name { get; } = table.ToString();
        public string? Id { get; } = table.ToString();

        public override string ToString() => Name ?? Id!;
    }
}
