using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Persistence.Database.Functions;
using Octopus.Core.Persistence.Database.Interceptors;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Diagnostics;
using CalvaDor.MessageContracts;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Persistence.Database;

/// <summary>
/// Change detection is manual and every save with changes runs inside a savepoint or a retried
/// transaction. Unique key violations surface as UniqueConstraintViolationException, and disposal
/// reports the context lifetime under its name.
/// </summary>
public class OctopusDbContext : DbContext
{
    /// <summary>
    /// https://learn.microsoft.com/sql/relational-databases/errors-events/mssqlserver-1205-database-engine-error
    /// The SQL Server error number raised when a transaction was chosen as the victim of a deadlock.
    /// </summary>
    private const int DeadlockVictimErrorNumber = 1205;

    private readonly DbContextOptions options;
    private readonly DbContextTracker? dbContextTracker;
    private readonly ITransactionTelemetry? transactionTelemetry;

    private bool disposed;
    private string? name;

    /// <summary>
    /// The timestamp corresponding to the creation of this context. This is used for diagnostics
    /// </summary>
    private readonly long startTimestamp = Stopwatch.GetTimestamp();

    public OctopusDbContext(DbContextOptions options) : base(options)
    {
        this.options = options;
        var trackingExtension = options.FindExtension<DbContextTrackingExtension>();
        dbContextTracker = trackingExtension?.Tracker;
        transactionTelemetry = trackingExtension?.Telemetry;

        // Callers must call ChangeTracker.DetectChanges or mark entries themselves; HasChanges
        // below otherwise misses edits to tracked entities.
        ChangeTracker.AutoDetectChangesEnabled = false;
    }

    public string Name => name ?? "Unknown";

    public void SetName(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// A bit of a hack to allow us to do custom things once we have saved a document
    /// and before we accept it as saved.
    /// In particular we can inspect the new value of concurrency tokens.
    /// </summary>
    public Action<OctopusDbContext>? OnSaveChangesBeforeAccept { get; set; }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Placeholder converters give these types a mapping even when no master key is configured;
        // ConfigureMasterKeyEncryption swaps in the real ones.
        configurationBuilder.Properties<SensitiveString>().HaveConversion<SensitiveStringPlaceholderValueConverter>();
        configurationBuilder.Properties<SensitiveByteArray>().HaveConversion<SensitiveByteArrayPlaceholderValueConverter>();
        configurationBuilder.Properties<SensitiveStringArray>().HaveConversion<SensitiveStringArrayPlaceholderValueConverter>();

        configurationBuilder.Properties<Enum>().HaveConversion<string>();
        configurationBuilder.Properties<NodaTime.Instant>().HaveConversion<InstantValueConverter>();
        configurationBuilder.Properties<NodaTime.DateTimeZone>().HaveConversion<DateTimeZoneValueConverter>();

        configurationBuilder.Properties<SemanticVersion>().HaveConversion<SemanticVersionValueConverter>();
        configurationBuilder.Properties<TimeSpan>().HaveConversion<TimeSpanValueConverter>();
        configurationBuilder.Properties<IVersion>().HaveConversion<VersionValueConverter>();

        var tinyTypeIdTypes = DocumentTypeExtensionMethods.TinyTypeIdTypes;

        TinyTypeValueConverterInstaller.Install(configurationBuilder, tinyTypeIdTypes);
        ReferenceCollectionValueConverterInstaller.Install(configurationBuilder, tinyTypeIdTypes);
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = new())
    {
        using var activity = ActivitySources.Default
            .StartActivity("OctopusDbContext.SaveChangesAsync", ActivityKind.Internal);

        try
        {
            // Non-relational providers and empty saves skip the transaction and savepoint
            // handling, since there is nothing to roll back.
            if (!Database.IsRelational() || !ChangeTracker.HasChanges())
            {
                // There are no changes to save. It is safe to explicitly just call save instead of the complicated
                // hack we need for SQL Server transactional Save Changes.
                return await base.SaveChangesAsync(cancellationToken);
            }

            // EF Core will savepoint on its own if there is no current transaction, so we only do this when there is a transaction to create a higher savepoint and handle transient exceptions
            if (Database.CurrentTransaction is not null)
            {
                activity?.AddEvent(new("Creating savepoint"));

                // EF Core does not keep track of savepoints properly
                // https://github.com/dotnet/efcore/issues/34711
                var savePointsWereEnabled = Database.AutoSavepointsEnabled;
                // The savepoint lets a failed save inside a caller's transaction undo only this
                // save's writes and leave the outer transaction usable.
                await Database.CurrentTransaction.CreateSavepointAsync("BeforeSaveChanges", cancellationToken);
                var shouldReleaseSavepoint = true;
                try
                {
                    // AutoSavepointsEnabled must also be set to false
                    // otherwise will result with the result below:
                    // System.Transactions.TransactionManagerCommunicationException : Communication with the underlying transaction manager has failed.
                    // Result StackTrace:
                    //    at System.Transactions.TransactionStateAborted.BeginCommit(InternalTransaction tx, Boolean asyncCommit, AsyncCallback asyncCallback, Object asyncState)
                    // 1>System.AggregateException : One or more errors occurred.
                    // StackTrace:    at System.Threading.Tasks.Task1.<GetResultCore>g__ThrowForNonSuccess|74_0(Task task)
                    // 1> ----> System.InvalidOperationException : This DbConnection is participating in a Transaction and an optimistic concurrency problem has been detected. Your transaction has been rolled back,
                    // and you should restart it.
                    Database.AutoSavepointsEnabled = false;
                    // Changes are accepted only after OnSaveChangesBeforeAccept runs, so a failure
                    // leaves the tracker showing the pending changes.
                    return await BaseSaveAndAcceptChangesAsync(cancellationToken);
                }
                catch (Exception exception)
                {
                    // A deadlock victim's transaction is already rolled back by SQL Server, so the
                    // savepoint no longer exists and rolling back to it would fail.
                    if (exception.GetBaseException() is not SqlException { Number: DeadlockVictimErrorNumber })
                    {
                        activity?.AddEvent(new("Rolling back to savepoint"));
                        // If the rollback fails the savepoint is not released, because releasing a
                        // savepoint that may no longer exist would throw from finally and hide the
                        // original exception.
                        shouldReleaseSavepoint = await SafelyRollbackToSavepointAsync("BeforeSaveChanges", activity, cancellationToken);
                    }

                    throw;
                }
                finally
                {
                    // Always clear up the savepoint whether or not we rollback
                    if (shouldReleaseSavepoint)
                    {
                        activity?.AddEvent(new("Releasing savepoint"));
                        // This runs on success too, so the savepoint never outlives the save that
                        // created it.
                        await Database.CurrentTransaction.ReleaseSavepointAsync("BeforeSaveChanges", cancellationToken);
                    }

                    // Restored even on failure so the caller's later saves keep their earlier
                    // setting.
                    Database.AutoSavepointsEnabled = savePointsWereEnabled;
                }
            }
            else
            {
                // Retry exception handling:
                // - If any operation throws an exception marked transient, the strategy will automatically
                //   retry the entire tx operation (create, everything inside, commit)
                return await Database.CreateExecutionStrategy()
                    .ExecuteAsync(async () =>
                    {
                        var transaction = await Database.BeginTransactionAsync(cancellationToken);
                        try
                        {
                            var result = await BaseSaveAndAcceptChangesAsync(cancellationToken);
                            await transaction.CommitAsync(cancellationToken);
                            return result;
                        }
                        finally
                        {
                            if (transaction is not null)
                            {
                                await transaction.DisposeAsync();
                            }
                        }
                    });
            }
        }
        catch (DbUpdateException dbUpdateException)
        {
            if (TryWrapUniqueConstraintException(dbUpdateException, out var wrappedException))
            {
                throw wrappedException;
            }

            throw;
        }
    }

    private bool SafelyRollbackToSavepoint(string savepointName, Activity? activity)
    {
        try
        {
            if (Database.CurrentTransaction is not null)
            {
                Database.CurrentTransaction.RollbackToSavepoint(savepointName);
                return true;
            }
        }
        catch
        {
            activity?.AddEvent(new("Failed to rollback to savepoint"));
        }

        return false;
    }

    private async Task<bool> SafelyRollbackToSavepointAsync(string savepointName, Activity? activity, CancellationToken cancellationToken)
    {
        try
        {
            if (Database.CurrentTransaction is not null)
            {
                await Database.CurrentTransaction.RollbackToSavepointAsync(savepointName, cancellationToken);
                return true;
            }
        }
        catch
        {
            activity?.AddEvent(new("Failed to rollback to savepoint"));
        }

        return false;
    }

    async Task<int> BaseSaveAndAcceptChangesAsync(CancellationToken cancellationToken)
    {
        // acceptAllChangesOnSuccess is false so the callback sees the states and the
        // store-generated values, such as concurrency tokens, before they are accepted.
        var result = await base.SaveChangesAsync(false, cancellationToken);
        try
        {
            OnSaveChangesBeforeAccept?.Invoke(this);
        }
        finally
        {
            // In finally, so changes are accepted even if the callback throws, because the rows
            // have already been written.
            ChangeTracker.AcceptAllChanges();
        }

        return result;
    }

    public override int SaveChanges()
    {
        using var activity = ActivitySources.DataAccess
            .StartActivity(nameof(OctopusDbContext) + "." + nameof(SaveChanges), ActivityKind.Internal);

        try
        {
            if (!Database.IsRelational() || !ChangeTracker.HasChanges())
            {
                // There are no changes to save. It is safe to explicitly just call save instead of the complicated
                // hack we need for SQL Server transactional Save Changes.
                return base.SaveChanges();
            }

            // EF Core will savepoint on its own if there is no current transaction, so we only do this when there is a transaction to create a higher savepoint and handle transient exceptions
            if (Database.CurrentTransaction is not null)
            {
                activity?.AddEvent(new("Creating savepoint"));

                // EF Core does not keep track of savepoints properly
                // https://github.com/dotnet/efcore/issues/34711
                var savePointsWereEnabled = Database.AutoSavepointsEnabled;
                Database.CurrentTransaction.CreateSavepoint("BeforeSaveChanges");
                var shouldReleaseSavepoint = true;
                try
                {
                    // AutoSavepointsEnabled must also be set to false
                    // otherwise will result with the result below:
                    // System.Transactions.TransactionManagerCommunicationException : Communication with the underlying transaction manager has failed.
                    // Result StackTrace:
                    //    at System.Transactions.TransactionStateAborted.BeginCommit(InternalTransaction tx, Boolean asyncCommit, AsyncCallback asyncCallback, Object asyncState)
                    // 1>System.AggregateException : One or more errors occurred.
                    // StackTrace:    at System.Threading.Tasks.Task1.<GetResultCore>g__ThrowForNonSuccess|74_0(Task task)
                    // 1> ----> System.InvalidOperationException : This DbConnection is participating in a Transaction and an optimistic concurrency problem has been detected. Your transaction has been rolled back,
                    // and you should restart it.
                    Database.AutoSavepointsEnabled = false;
                    return BaseSaveAndAcceptChanges();
                }
                catch (Exception exception)
                {
                    // Same rules as the async path: deadlock victims skip the rollback, and a
                    // failed rollback keeps the savepoint from being released.
                    if (exception.GetBaseException() is not SqlException { Number: DeadlockVictimErrorNumber })
                    {
                        activity?.AddEvent(new("Rolling back to savepoint"));
                        shouldReleaseSavepoint = SafelyRollbackToSavepoint("BeforeSaveChanges", activity);
                    }

                    throw;
                }
                finally
                {
                    // Always clear up the savepoint whether or not we rollback
                    if (shouldReleaseSavepoint)
                    {
                        activity?.AddEvent(new("Releasing savepoint"));
                        Database.CurrentTransaction.ReleaseSavepoint("BeforeSaveChanges");
                    }

                    Database.AutoSavepointsEnabled = savePointsWereEnabled;
                }
            }
            else
            {
                // Retry exception handling:
                // - If any operation throws an exception marked transient, the strategy will automatically
                //   retry the entire tx operation (create, everything inside, commit)
                return Database.CreateExecutionStrategy()
                    .Execute(() =>
                    {
                        // The using disposes the transaction without committing when the save
                        // throws, so the retry starts clean.
                        using var transaction = Database.BeginTransaction();
                        var result = BaseSaveAndAcceptChanges();
                        transaction.Commit();
                        return result;
                    });
            }
        }
        catch (DbUpdateException dbUpdateException)
        {
            if (TryWrapUniqueConstraintException(dbUpdateException, out var wrappedException))
            {
                throw wrappedException;
            }

            throw;
        }
    }

    int BaseSaveAndAcceptChanges()
    {
        var result = base.SaveChanges(false);
        try
        {
            OnSaveChangesBeforeAccept?.Invoke(this);
        }
        finally
        {
            ChangeTracker.AcceptAllChanges();
        }

        return result;
    }

    static bool TryWrapUniqueConstraintException(
        DbUpdateException dbUpdateException,
        [NotNullWhen(true)] out UniqueConstraintViolationException? wrappedException)
    {
        // 2627 is the SQL Server unique constraint violation error number; any other failure is
        // rethrown unchanged.
        if (dbUpdateException.InnerException is not SqlException { Number: 2627 })
        {
            wrappedException = null;
            return false;
        }

        // The first UniqueConstraintAttribute on an affected entity whose constraint name appears
        // in the SQL message supplies the error text. If none matches, the raw SQL message is
        // used.
        var message = dbUpdateException.Entries.SelectMany(entry => entry.Entity.GetType().GetCustomAttributes(true).OfType<UniqueConstraintAttribute>().Select(attribute => (entry, attribute)))
                          .Where(a =>
                              dbUpdateException.InnerException?.Message.Contains(a.attribute.ConstraintName)
                              ?? false)
                          .Select(a => a.attribute.ErrorMessage)
                          .FirstOrDefault()
                      ?? dbUpdateException.InnerException.Message;

        wrappedException = new UniqueConstraintViolationException(message, dbUpdateException);
        return true;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.AddInterceptors(
            new RelatedDocumentsInterceptor(),
            new TargetTagSyncInterceptor());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ConfigureEntityTypeConfigurations(options);
        modelBuilder.ConfigureMasterKeyEncryption(options);

        // Register the functions using the method info obtained from the CLR method bound to it.
        modelBuilder.HasDbFunction(TenantsWithTagRulesSatisfiedFunction.MethodInfo)
            .HasName(TenantsWithTagRulesSatisfiedFunction.DbFunctionName);

        // JSON value extraction
        modelBuilder.HasDbFunction(JsonValueFunction.MethodInfo)
            .HasTranslation(JsonValueFunction.Translation)
            .HasParameters(JsonValueFunction.ParameterTypeMapping);

        // JSON fragment extraction
        modelBuilder.HasDbFunction(JsonQueryFunction.MethodInfo)
            .HasTranslation(JsonQueryFunction.Translation)
            .HasParameters(JsonQueryFunction.ParameterTypeMapping);
    }

    public override void Dispose()
    {
        DisposeInternal();
        base.Dispose();
    }

    public override async ValueTask DisposeAsync()
    {
        DisposeInternal();
        await base.DisposeAsync();
    }

    private void DisposeInternal()
    {
        // Dispose and DisposeAsync may both run, so untracking and telemetry happen only once.
        if (disposed)
            return;

        dbContextTracker?.Untrack(this);

        var lifetime = Stopwatch.GetElapsedTime(startTimestamp);
        // Lifetime is measured from construction to the first dispose, e.g. a context disposed 1.5
        // seconds after creation reports 1500 ms under its Name.
        transactionTelemetry?.Write((long)lifetime.TotalMilliseconds, Name);
        disposed = true;
    }
}
