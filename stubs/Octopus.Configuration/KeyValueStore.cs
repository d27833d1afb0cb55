// Stand-in for the Octopus.Configuration library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Configuration;

/// <summary>How a stored setting is kept at rest: as written, or encrypted with a key of this machine.</summary>
public enum ProtectionLevel
{
    None,
    MachineKey
}

/// <summary>Reads and sets the named settings of one server instance.</summary>
public interface IKeyValueStore
{
    /// <summary>The setting as text, or null when it is not set.</summary>
    string? Get(string name, ProtectionLevel protectionLevel = ProtectionLevel.None);

    /// <summary>The setting converted to <typeparamref name="TData"/>, or <paramref name="defaultValue"/> when it is not set.</summary>
    TData Get<TData>(string name, TData defaultValue = default!, ProtectionLevel protectionLevel = ProtectionLevel.None);

    /// <summary>Changes a setting; false when this store cannot hold it.</summary>
    bool Set(string name, string? value, ProtectionLevel protectionLevel = ProtectionLevel.None);

    bool Set<TData>(string name, TData value, ProtectionLevel protectionLevel = ProtectionLevel.None);
}

/// <summary>Reads and changes the named settings of one server instance; changes last once saved.</summary>
public interface IWritableKeyValueStore : IKeyValueStore
{
    bool Remove(string name);

    bool Save();
}
