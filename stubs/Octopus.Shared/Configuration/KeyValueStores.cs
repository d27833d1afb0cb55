// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Shared.Configuration;

/// <summary>
/// A settings store held in memory as name/text pairs; subclasses load and save the pairs. Values
/// other than text are kept as JSON. A value under <see cref="ProtectionLevel.MachineKey"/> is
/// kept sealed with a key of this machine (<see cref="MachineKeyEncryption"/>).
/// </summary>
public abstract class DictionaryKeyValueStore : IWritableKeyValueStore
{
    readonly bool autoSaveOnSet;
    readonly bool isWriteOnly;
    readonly Lazy<IDictionary<string, string?>> settings;

    protected DictionaryKeyValueStore(bool autoSaveOnSet = false, bool isWriteOnly = false)
    {
        this.autoSaveOnSet = autoSaveOnSet;
        this.isWriteOnly = isWriteOnly;
        settings = new Lazy<IDictionary<string, string?>>(() =>
        {
            var loaded = new SortedDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            if (!isWriteOnly) LoadSettings(loaded);
            return loaded;
        });
    }

    protected IDictionary<string, string?> Settings => settings.Value;

    protected abstract void LoadSettings(IDictionary<string, string?> settingsToFill);

    protected abstract void SaveSettings(IDictionary<string, string?> settingsToSave);

    public string? Get(string name, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        if (isWriteOnly) throw new InvalidOperationException("This settings store is write-only.");
        if (!Settings.TryGetValue(name, out var value) || value == null) return null;
        return protectionLevel == ProtectionLevel.MachineKey ? MachineKeyEncryption.Unprotect(value) : value;
    }

    public TData Get<TData>(string name, TData defaultValue = default!, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        var text = Get(name, protectionLevel);
        if (string.IsNullOrWhiteSpace(text)) return defaultValue;
        return Convert<TData>(text);
    }

    static TData Convert<TData>(string text)
    {
        var type = Nullable.GetUnderlyingType(typeof(TData)) ?? typeof(TData);
        if (type == typeof(string)) return (TData)(object)text;
        if (type.IsEnum) return (TData)Enum.Parse(type, text, true);
        if (type == typeof(Guid)) return (TData)(object)Guid.Parse(text);
        if (type == typeof(TimeSpan)) return (TData)(object)TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            if (type == typeof(DateTimeOffset)) return (TData)(object)DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            return (TData)System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        return JsonConvert.DeserializeObject<TData>(text)!;
    }

    public bool Set(string name, string? value, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        if (value == null)
            Settings.Remove(name);
        else
            Settings[name] = protectionLevel == ProtectionLevel.MachineKey ? MachineKeyEncryption.Protect(value) : value;
        return !autoSaveOnSet || Save();
    }

    public bool Set<TData>(string name, TData value, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        if (value == null) return Set(name, null, protectionLevel);
        var text = value switch
        {
            string s => s,
            bool b => b ? "True" : "False",
            IFormattable f when value.GetType().IsPrimitive || value is decimal || value is Enum => f.ToString(null, CultureInfo.InvariantCulture),
            Enum e => e.ToString(),
            _ => JsonConvert.SerializeObject(value)
        };
        return Set(name, text, protectionLevel);
    }

    public bool Remove(string name)
    {
        Settings.Remove(name);
        return !autoSaveOnSet || Save();
    }

    public bool Save()
    {
        SaveSettings(Settings);
        return true;
    }
}

/// <summary>
/// The settings of one instance in an XML file: one &lt;set key="name"&gt;value&lt;/set&gt; element a
/// setting under an &lt;octopus-settings&gt; root.
/// </summary>
public class XmlFileKeyValueStore : DictionaryKeyValueStore
{
    readonly IOctopusFileSystem fileSystem;
    readonly string configurationFile;

    public XmlFileKeyValueStore(IOctopusFileSystem fileSystem, string configurationFile, bool autoSaveOnSet = true, bool isWriteOnly = false)
        : base(autoSaveOnSet, isWriteOnly)
    {
        this.fileSystem = fileSystem;
        this.configurationFile = fileSystem.GetFullPath(configurationFile);
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
        if (!fileSystem.FileExists(configurationFile)) return;
        var text = fileSystem.ReadAllText(configurationFile);
        if (string.IsNullOrWhiteSpace(text)) return;
        var document = XDocument.Parse(text);
        foreach (var element in document.Root?.Elements("set") ?? Enumerable.Empty<XElement>())
        {
            var key = (string?)element.Attribute("key");
            if (key != null) settingsToFill[key] = element.Value;
        }
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave)
    {
        var directory = Path.GetDirectoryName(configurationFile);
        if (!string.IsNullOrEmpty(directory)) fileSystem.EnsureDirectoryExists(directory);
        fileSystem.OverwriteFile(configurationFile, ToXml(settingsToSave));
    }

    internal static string ToXml(IDictionary<string, string?> settingsToSave)
    {
        var root = new XElement("octopus-settings",
            settingsToSave.Where(kv => kv.Value != null).Select(kv => new XElement("set", new XAttribute("key", kv.Key), kv.Value)));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
    }
}

/// <summary>Writes the settings, in the XML file's form, to the console (or any line writer) when saved; it reads nothing.</summary>
public class XmlConsoleKeyValueStore : DictionaryKeyValueStore
{
    readonly Action<string> writeLine;

    public XmlConsoleKeyValueStore(Action<string> writeLine) : base(autoSaveOnSet: false, isWriteOnly: true)
    {
        this.writeLine = writeLine;
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave) => writeLine(XmlFileKeyValueStore.ToXml(settingsToSave));
}

/// <summary>The settings of one instance in a JSON file, as one flat object of name/value pairs.</summary>
public class JsonFileKeyValueStore : DictionaryKeyValueStore
{
    readonly IOctopusFileSystem fileSystem;
    readonly string configurationFile;

    public JsonFileKeyValueStore(string configurationFile, IOctopusFileSystem fileSystem, bool autoSaveOnSet = true, bool isWriteOnly = false)
        : base(autoSaveOnSet, isWriteOnly)
    {
        this.fileSystem = fileSystem;
        this.configurationFile = fileSystem.GetFullPath(configurationFile);
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
        if (!fileSystem.FileExists(configurationFile)) return;
        var text = fileSystem.ReadAllText(configurationFile);
        var loaded = JsonConvert.DeserializeObject<Dictionary<string, string?>>(text);
        if (loaded == null) return;
        foreach (var kv in loaded) settingsToFill[kv.Key] = kv.Value;
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave)
    {
        var directory = Path.GetDirectoryName(configurationFile);
        if (!string.IsNullOrEmpty(directory)) fileSystem.EnsureDirectoryExists(directory);
        fileSystem.OverwriteFile(configurationFile, JsonConvert.SerializeObject(settingsToSave, Formatting.Indented));
    }
}

/// <summary>Writes the settings, as the JSON file's flat object, to the console (or any line writer) when saved; it reads nothing.</summary>
public class JsonConsoleKeyValueStore : DictionaryKeyValueStore
{
    readonly Action<string> writeLine;

    public JsonConsoleKeyValueStore(Action<string> writeLine) : base(autoSaveOnSet: false, isWriteOnly: true)
    {
        this.writeLine = writeLine;
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave) => writeLine(JsonConvert.SerializeObject(settingsToSave, Formatting.Indented));
}

/// <summary>
/// The settings of one instance in a JSON file as nested objects: each '.' of a setting's name
/// opens an object ("Octopus.Home" is {"Octopus": {"Home": ...}}). A name part that already holds a
/// value keeps the rest of the name whole at that level, so reading joins every path back.
/// </summary>
public class JsonHierarchicalFileKeyValueStore : DictionaryKeyValueStore
{
    readonly IOctopusFileSystem fileSystem;
    readonly string configurationFile;

    public JsonHierarchicalFileKeyValueStore(string configurationFile, IOctopusFileSystem fileSystem, bool autoSaveOnSet = true, bool isWriteOnly = false)
        : base(autoSaveOnSet, isWriteOnly)
    {
        this.fileSystem = fileSystem;
        this.configurationFile = fileSystem.GetFullPath(configurationFile);
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
        if (!fileSystem.FileExists(configurationFile)) return;
        var text = fileSystem.ReadAllText(configurationFile);
        if (string.IsNullOrWhiteSpace(text)) return;
        Flatten(JObject.Parse(text), null, settingsToFill);
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave)
    {
        var directory = Path.GetDirectoryName(configurationFile);
        if (!string.IsNullOrEmpty(directory)) fileSystem.EnsureDirectoryExists(directory);
        fileSystem.OverwriteFile(configurationFile, ToHierarchicalJson(settingsToSave));
    }

    static void Flatten(JObject node, string? prefix, IDictionary<string, string?> settingsToFill)
    {
        foreach (var property in node.Properties())
        {
            var name = prefix == null ? property.Name : prefix + "." + property.Name;
            if (property.Value is JObject child)
                Flatten(child, name, settingsToFill);
            else
                settingsToFill[name] = property.Value is JValue value
                    ? System.Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                    : property.Value.ToString(Formatting.None);
        }
    }

    internal static string ToHierarchicalJson(IDictionary<string, string?> settingsToSave)
    {
        var root = new JObject();
        foreach (var setting in settingsToSave.Where(kv => kv.Value != null).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            var parts = setting.Key.Split('.');
            var node = root;
            var i = 0;
            for (; i < parts.Length - 1; i++)
            {
                var existing = node[parts[i]];
                if (existing == null)
                {
                    var child = new JObject();
                    node[parts[i]] = child;
                    node = child;
                }
                else if (existing is JObject child)
                {
                    node = child;
                }
                else
                {
                    break;
                }
            }
            node[string.Join(".", parts.Skip(i))] = setting.Value;
        }
        return root.ToString(Formatting.Indented);
    }
}

/// <summary>Writes the settings, as the hierarchical JSON file's nested objects, to the console (or any line writer) when saved; it reads nothing.</summary>
public class JsonHierarchicalConsoleKeyValueStore : DictionaryKeyValueStore
{
    readonly Action<string> writeLine;

    public JsonHierarchicalConsoleKeyValueStore(Action<string> writeLine) : base(autoSaveOnSet: false, isWriteOnly: true)
    {
        this.writeLine = writeLine;
    }

    protected override void LoadSettings(IDictionary<string, string?> settingsToFill)
    {
    }

    protected override void SaveSettings(IDictionary<string, string?> settingsToSave) => writeLine(JsonHierarchicalFileKeyValueStore.ToHierarchicalJson(settingsToSave));
}

/// <summary>
/// Seals setting values with a key that belongs to this machine: the Windows data protection API
/// (machine scope) on Windows, elsewhere AES with a random key kept in a file only the owner reads.
/// </summary>
public static class MachineKeyEncryption
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Octopus.Configuration.MachineKey");

    public static string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        if (OperatingSystem.IsWindows())
            return System.Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));

        using var aes = Aes.Create();
        aes.Key = LoadOrCreateKey();
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(bytes, aes.IV);
        return System.Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Unprotect(string protectedText)
    {
        var bytes = System.Convert.FromBase64String(protectedText);
        if (OperatingSystem.IsWindows())
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine));

        using var aes = Aes.Create();
        aes.Key = LoadOrCreateKey();
        var iv = bytes.AsSpan(0, 16).ToArray();
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16).ToArray(), iv));
    }

    static readonly object KeyLock = new();

    static byte[] LoadOrCreateKey()
    {
        lock (KeyLock)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CalvaDor");
            var keyFile = Path.Combine(directory, "machinekey");
            if (File.Exists(keyFile))
                return System.Convert.FromBase64String(File.ReadAllText(keyFile).Trim());

            Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllText(keyFile, System.Convert.ToBase64String(key));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
