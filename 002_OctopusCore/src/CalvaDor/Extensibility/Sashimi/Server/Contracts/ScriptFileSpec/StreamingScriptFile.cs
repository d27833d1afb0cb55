namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;

/// <summary>
/// A file read from an open stream when it is sent, reporting progress as it goes; it cannot be
/// sent twice.
/// </summary>
public class StreamingScriptFile : IScriptFileSpec
{
    public StreamingScriptFile(string name, Stream stream, Action<int>? progress)
    {
        Name = name;
        Stream = stream;
        Progress = progress;
    }

    public string Name { get; }

    public Stream Stream { get; }

    public Action<int>? Progress { get; }
}
