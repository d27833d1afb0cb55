namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// One option of the configure command: its prototype ("name=" takes a value), the help text,
/// what to do with the value, and whether the option is hidden from the help, needs a restart of
/// the server to take effect, or changes a value other nodes hold in a cache.
/// </summary>
public class ConfigureCommandOption
{
    public ConfigureCommandOption(string prototype,
        string description,
        Action<string> action,
        bool hide = false,
        bool requiresRestart = false,
        bool isCached = false)
    {
        Prototype = prototype;
        Description = description;
        Action = action;
        Hide = hide;
        RequiresRestart = requiresRestart;
        IsCached = isCached;
    }

    public string Prototype { get; }
    public string Description { get; }
    public Action<string> Action { get; }
    public bool Hide { get; }
    public bool RequiresRestart { get; }
    public bool IsCached { get; }
}
