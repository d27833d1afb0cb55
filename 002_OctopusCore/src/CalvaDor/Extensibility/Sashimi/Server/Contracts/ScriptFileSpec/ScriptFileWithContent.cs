namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;

/// <summary>
/// A file whose whole content is held in memory, so it can be stored with an execution and sent
/// again.
/// </summary>
public class ScriptFileWithContent : IScriptFileSpec
{
    ScriptFileWithContent(string name, byte[] content)
    {
        Name = name;
        Content = content;
    }

    public string Name { get; }

    public byte[] Content { get; }

    public static ScriptFileWithContent Create(string name, byte[] content) => new(name, content);
}
