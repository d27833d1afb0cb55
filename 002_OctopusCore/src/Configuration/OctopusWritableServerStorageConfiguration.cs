/*
 * Writable server storage settings that add setters for the node name, the database connection
 * string and the master key. Each setter writes through the key-value store and returns the result
 * of Set.
 */
using Octopus.Configuration;

namespace Octopus.Core.Configuration;

internal class OctopusWritableServerStorageConfiguration : CalvaDorStorageConfiguration, IWritableSqlDatabaseConnectionStringConfiguration, IWritableMasterKeyConfiguration, IWritableServerNodeNameConfiguration
{
    private readonly IWritableKeyValueStore settings;

    public OctopusWritableServerStorageConfiguration(IWritableKeyValueStore settings)
        : base(settings)
    {
        // A separate writable reference is kept because the setters need Set, which the read-side
        // base does not expose.
        this.settings = settings;
    }

    public bool SetServerNodeName(string nodeName)
    {
        return settings.Set(NodeNameSettingName, nodeName);
    }

    public bool SetExternalDatabaseConnectionString(string connectionString)
    {
        return settings.Set(DatabaseConnectionStringSettingName, connectionString);
    }

    public bool SetMasterKey(byte[] data)
    {
        // Only the master key is written with machine-key protection, and the other two values are
        // stored without it.
        return settings.Set(MasterKeySettingName, data, ProtectionLevel.MachineKey);
    }
}
