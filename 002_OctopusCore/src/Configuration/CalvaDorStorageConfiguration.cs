using System;
using Octopus.Configuration;

namespace Octopus.Core.Configuration;

/// <summary>
/// Read side of the storage settings kept in the instance's configuration: the SQL Server
/// connection string, the master key (kept under machine-key protection) and this node's name.
/// </summary>
public class CalvaDorStorageConfiguration : ISqlDatabaseConnectionStringConfiguration, IMasterKey, IServerNodeName
{
    protected const string DatabaseConnectionStringSettingName = "Octopus.Storage.ExternalDatabaseConnectionString";
    protected const string MasterKeySettingName = "Octopus.Storage.MasterKey";
    protected const string NodeNameSettingName = "CalvaDor.NodeName";

    readonly IKeyValueStore settings;

    public CalvaDorStorageConfiguration(IKeyValueStore settings)
    {
        this.settings = settings;
    }

    public string? ExternalDatabaseConnectionString => settings.Get(DatabaseConnectionStringSettingName, ProtectionLevel.None);

    /// <summary>
    /// Null when no key has been configured. The key is Base64 text in the store (written either as
    /// a JSON string or as plain text), read afresh on each use.
    /// </summary>
    public byte[] MasterKey
    {
        get
        {
            var text = settings.Get(MasterKeySettingName, ProtectionLevel.MachineKey);
            if (string.IsNullOrWhiteSpace(text))
                return null!;
            return Convert.FromBase64String(text.Trim().Trim('"'));
        }
    }

    public bool HasMasterKey => !string.IsNullOrWhiteSpace(settings.Get(MasterKeySettingName, ProtectionLevel.MachineKey));

    /// <summary>
    /// A node that was never named goes by the machine's name.
    /// </summary>
    public string ServerNodeName
    {
        get
        {
            var name = settings.Get(NodeNameSettingName, ProtectionLevel.None);
            return string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name;
        }
    }
}
