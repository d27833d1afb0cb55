using Octopus.Data.Model;

namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// What a master key action did to one type: how many it looked at, which it changed, and the
/// errors that stopped it changing others.
/// </summary>
public class MasterKeyActionResult
{
    public MasterKeyActionResult(Type type, int total = 0)
    {
        Type = type.Name;
        Total = total;
    }

    /// <summary>
    /// The name of the type the action handles, the heading of its part of the report.
    /// </summary>
    public string Type { get; }

    public int Total { get; }

    public List<IMasterKeyActionRotation> Rotations { get; } = new();

    public List<string> Errors { get; } = new();

    public MasterKeyActionResult WithDocument<TModel, TKey>(TModel model) where TModel : class, IId<TKey>
    {
        Rotations.Add(new MasterKeyActionRotation<TModel, TKey>(model));
        return this;
    }

    public MasterKeyActionResult WithDocument<TModel>(TModel model) where TModel : class, IId<string>
        => WithDocument<TModel, string>(model);

    public MasterKeyActionResult WithAttachment<TModel>(string filePath)
    {
        Rotations.Add(new MasterKeyActionAttachmentRotation<TModel>(filePath));
        return this;
    }
}
