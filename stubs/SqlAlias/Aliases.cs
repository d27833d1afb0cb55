// Stand-in for the SqlAlias library (outside code that no registry here serves): written from this program's calls.
using System.Data.Common;
using Microsoft.Win32;

namespace SqlAlias;

/// <summary>
/// Resolves SQL Server client aliases (the names set up with the SQL Server client network
/// utility or configuration manager) in a connection string, which the managed client does not do
/// itself. Aliases are read from the registry on Windows; elsewhere there are none and connection
/// strings pass through unchanged.
/// </summary>
public static class Aliases
{
    const string ConnectToKey = @"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo";

    static readonly string[] DataSourceKeywords = { "Data Source", "Server", "Address", "Addr", "Network Address" };

    /// <summary>
    /// Replaces the server of the connection string with the target of the alias of that name, if
    /// one is defined. Everything else in the string is kept.
    /// </summary>
    public static string Map(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var keyword = DataSourceKeywords.FirstOrDefault(builder.ContainsKey);
        if (keyword == null)
            return connectionString;

        var dataSource = builder[keyword] as string;
        if (string.IsNullOrWhiteSpace(dataSource))
            return connectionString;

        var aliasTarget = Lookup(dataSource.Trim());
        if (aliasTarget == null)
            return connectionString;

        builder[keyword] = aliasTarget;
        return builder.ConnectionString;
    }

    /// <summary>
    /// The data source an alias stands for, or null when no alias has that name.
    /// </summary>
    static string? Lookup(string alias)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // 64-bit and 32-bit clients keep separate alias lists; the view of this process is read
        // first, then the other one.
        foreach (var view in new[] { RegistryView.Default, Environment.Is64BitProcess ? RegistryView.Registry32 : RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var connectTo = baseKey.OpenSubKey(ConnectToKey);
            var valueName = connectTo?.GetValueNames().FirstOrDefault(n => string.Equals(n, alias, StringComparison.OrdinalIgnoreCase));
            if (valueName != null && connectTo!.GetValue(valueName) is string value)
                return ToDataSource(value);
        }

        return null;
    }

    /// <summary>
    /// An alias value names its network library first, then the server: "DBMSSOCN,host,port" for
    /// TCP/IP (the port is optional), "DBNMPNTW,\\host\pipe\sql\query" for named pipes,
    /// "DBMSLPCN,host" for shared memory.
    /// </summary>
    static string? ToDataSource(string value)
    {
        var parts = value.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || parts[1].Length == 0)
            return null;

        var server = parts[1];
        switch (parts[0].ToUpperInvariant())
        {
            case "DBMSSOCN":
                return parts.Length > 2 && parts[2].Length > 0 ? $"tcp:{server},{parts[2]}" : $"tcp:{server}";
            case "DBNMPNTW":
                return $"np:{server}";
            case "DBMSLPCN":
                return $"lpc:{server}";
            default:
                return server;
        }
    }
}
