// Stand-in for the NServiceBus.Transport.SqlServer package (outside code that no registry here serves): written from this program's calls. A plain stand-in: it carries the transport's settings, but the SQL Server queues are not rebuilt, so an endpoint cannot start on it.
using Microsoft.Data.SqlClient;
using NServiceBus.Configuration.AdvancedExtensibility;
using NServiceBus.Extensibility;
using NServiceBus.Settings;
using NServiceBus.Transport;
using NServiceBus.Transport.SqlServer;

namespace NServiceBus;

/// <summary>
/// The SQL Server transport's settings: where its connections come from, the schema of its queue
/// tables, its transaction mode and how its queues are peeked. Handed to an endpoint with
/// <see cref="SqlServerTransportConfigurationExtensions.UseTransport"/>.
/// </summary>
public class SqlServerTransport : TransportDefinition
{
    readonly Func<CancellationToken, Task<SqlConnection>>? connectionFactory;

    /// <summary>Every connection the transport needs is opened by <paramref name="connectionFactory"/>.</summary>
    public SqlServerTransport(Func<CancellationToken, Task<SqlConnection>> connectionFactory)
    {
        this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// NServiceBus 7.0.1 makes the transport itself from its type; the one it makes reads the
    /// settings of the transport handed to UseTransport from the endpoint's settings.
    /// </summary>
    public SqlServerTransport()
    {
    }

    /// <summary>The schema of the queue tables.</summary>
    public string DefaultSchema { get; set; } = "dbo";

    public TransportTransactionMode TransportTransactionMode { get; set; } = TransportTransactionMode.TransactionScope;

    public QueuePeekerOptions QueuePeeker { get; } = new();

    // The connections come from the factory, not from a connection string.
    public override bool RequiresConnectionString => false;

    public override string ExampleConnectionStringForErrorMessage => "Data Source=.;Initial Catalog=nservicebus;Integrated Security=True";

    public override TransportInfrastructure Initialize(SettingsHolder settings, string connectionString)
    {
        var configured = settings.HasSetting<SqlServerTransport>() ? settings.Get<SqlServerTransport>() : this;
        throw new InvalidOperationException(
            $"The SQL Server transport (schema '{configured.DefaultSchema}', {configured.TransportTransactionMode}) is outside code that no registry here serves; " +
            "this stand-in holds its settings only, so an endpoint cannot start on it.");
    }
}

public static class SqlServerTransportConfigurationExtensions
{
    /// <summary>
    /// Makes <paramref name="transport"/> the endpoint's transport, with its transaction mode, and
    /// returns the routing settings for the commands the endpoint sends.
    /// </summary>
    public static RoutingSettings<SqlServerTransport> UseTransport(this EndpointConfiguration endpointConfiguration, SqlServerTransport transport)
    {
        if (transport == null) throw new ArgumentNullException(nameof(transport));

        var settings = endpointConfiguration.GetSettings();
        settings.Set<SqlServerTransport>(transport);
        endpointConfiguration.UseTransport(typeof(SqlServerTransport)).Transactions(transport.TransportTransactionMode);
        return new RoutingSettings<SqlServerTransport>(settings);
    }

    /// <summary>
    /// The message leaves inside the caller's open SQL transaction, so it is sent only if that
    /// transaction commits. The transaction travels in the options' extension bag, where the
    /// transport's dispatcher reads it.
    /// </summary>
    public static void UseCustomSqlTransaction(this SendOptions options, SqlTransaction transaction) => SetTransaction(options, transaction);

    /// <inheritdoc cref="UseCustomSqlTransaction(SendOptions, SqlTransaction)"/>
    public static void UseCustomSqlTransaction(this PublishOptions options, SqlTransaction transaction) => SetTransaction(options, transaction);

    static void SetTransaction(ExtendableOptions options, SqlTransaction transaction)
    {
        if (transaction == null) throw new ArgumentNullException(nameof(transaction));
        if (transaction.Connection == null) throw new ArgumentException("The transaction has already been committed or rolled back.", nameof(transaction));
        options.GetExtensions().Set(transaction);
    }
}
