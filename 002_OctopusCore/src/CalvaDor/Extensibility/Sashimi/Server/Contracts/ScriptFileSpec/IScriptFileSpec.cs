namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;

/// <summary>
/// A file sent with a command, named as it lands beside the script; the runner turns it into the
/// file it uploads.
/// </summary>
public interface IScriptFileSpec
{
    string Name { get; }
}
