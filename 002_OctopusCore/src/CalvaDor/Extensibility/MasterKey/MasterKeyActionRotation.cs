using Octopus.Data.Model;

namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// A document of type <typeparamref name="TModel"/> that a master key action changed: shown as its
/// name and id, or its id alone when it has no name.
/// </summary>
public class MasterKeyActionRotation<TModel, TKey> : IMasterKeyActionRotation
    where TModel : class, IId<TKey>
{
    public MasterKeyActionRotation(TModel model)
    {
        RuntimeType = model.GetType().Name;
        Name = (model as INamed)?.Name;
        Id = model.Id?.ToString();
    }

    public string RuntimeType { get; }

    public string? Name { get; }

    public string? Id { get; }

    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Id ?? "" : $"{Name} [{Id}]";
}

/// <summary>
/// A file of an attachment of <typeparamref name="TModel"/> that a master key action changed.
/// </summary>
public class MasterKeyActionAttachmentRotation<TModel> : IMasterKeyActionRotation
{
    public MasterKeyActionAttachmentRotation(string filePath)
    {
        RuntimeType = typeof(TModel).Name;
        Name = Path.GetFileName(filePath);
        Id = filePath;
    }

    public string RuntimeType { get; }

    public string? Name { get; }

    public string? Id { get; }

    public override string ToString() => Id ?? "";
}
