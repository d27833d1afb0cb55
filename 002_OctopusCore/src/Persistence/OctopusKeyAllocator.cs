/*
 * Allocates numeric keys per table from blocks reserved in the database, so most calls are
 * answered from memory. NextId and NextIdAsync both take the same single-permit semaphore and look
 * up the cached block for the table. When no block is cached, or the cached one is used up, they
 * reserve a fresh block, then hand out the next key through Take. Reset empties the cache, so the
 * next request for each table reserves a new block and the unused keys of the old blocks are never
 * handed out.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence;

/// <summary>
/// Hands out numeric IDs per table in blocks reserved through the database's GetNextKeyBlock procedure,
/// whose result is the last key of the newly reserved block.
/// </summary>
public class OctopusKeyAllocator : IOctopusKeyAllocator
{
    /// <summary>
    /// The number of keys reserved per database call. It is also used to work out a block's first
    /// key from its last.
    /// </summary>
    const int BlockSize = 20;

    readonly ISqlConnectionStringProvider connectionStringProvider;
    /// <summary>
    /// Maps a table name to the next key to hand out and the last key of its block. Names match
    /// case-insensitively, so "Project" and "project" share one block.
    /// </summary>
    readonly Dictionary<string, (long Next, long Max)> blocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single permit guards the dictionary for sync and async callers alike. The permit is held
    /// across the database call, so while one block is being reserved, callers for every table
    /// wait.
    /// </summary>
    readonly SemaphoreSlim sync = new(1, 1);

    public OctopusKeyAllocator(ISqlConnectionStringProvider connectionStringProvider)
    {
        this.connectionStringProvider = connectionStringProvider;
    }

    public void Reset()
    {
        sync.Wait();
        try
        {
            blocks.Clear();
        }
        finally
        {
            sync.Release();
        }
    }

    public long NextId(string tableName)
    {
        sync.Wait();
        try
        {
            // A block whose Next has passed Max is spent. After 40 is handed out from the block 21
            // to 40, Next is 41, which is greater than 40.
            if (!blocks.TryGetValue(tableName, out var block) || block.Next > block.Max)
            {
                var max = ReserveBlock(tableName);
                // Example: if the procedure returns 40, the block runs from 40 - 20 + 1 = 21 to
                // 40. Take then returns 21 and stores Next = 22.
                block = (max - BlockSize + 1, max);
            }

            return Take(tableName, block);
        }
        finally
        {
            sync.Release();
        }
    }

    public async ValueTask<long> NextIdAsync(string collectionName, CancellationToken cancellationToken)
    {
        await sync.WaitAsync(cancellationToken);
        try
        {
            // Same test as in NextId. The cancellation token also covers the wait for the
            // semaphore and the reservation.
            if (!blocks.TryGetValue(collectionName, out var block) || block.Next > block.Max)
            {
                var max = await ReserveBlockAsync(collectionName, cancellationToken);
                block = (max - BlockSize + 1, max);
            }

            return Take(collectionName, block);
        }
        finally
        {
            sync.Release();
        }
    }

    /// <summary>
    /// Stores the block with Next moved on by one and returns the old Next. Callers must already
    /// hold the semaphore, because the dictionary is not otherwise protected.
    /// </summary>
    long Take(string tableName, (long Next, long Max) block)
    {
        blocks[tableName] = (block.Next + 1, block.Max);
        return block.Next;
    }

    // Its own connection and transaction, so a caller's rolled-back transaction never hands out a key twice.
    long ReserveBlock(string tableName)
    {
        using var connection = new SqlConnection(connectionStringProvider.GetConnectionString());
        connection.Open();
        // The procedure runs inside a serializable transaction that is committed before the key is
        // used.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        using var command = CreateCommand(connection, transaction, tableName);
        var result = command.ExecuteScalar();
        transaction.Commit();
        return Convert.ToInt64(result);
    }

    async Task<long> ReserveBlockAsync(string tableName, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(connectionStringProvider.GetConnectionString());
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        await using var command = CreateCommand(connection, transaction, tableName);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return Convert.ToInt64(result);
    }

    static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, string tableName)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "GetNextKeyBlock";
        command.CommandType = CommandType.StoredProcedure;
        // The table name is passed as collectionName, and BlockSize tells the procedure how many
        // keys to reserve.
        command.Parameters.AddWithValue("collectionName", tableName);
        command.Parameters.AddWithValue("blockSize", BlockSize);
        return command;
    }
}
