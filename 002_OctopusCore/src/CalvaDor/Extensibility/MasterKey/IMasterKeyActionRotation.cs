namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// One thing a master key action changed, as listed in its report.
/// </summary>
public interface IMasterKeyActionRotation
{
    string RuntimeType { get; }

    string? Name { get; }

    string? Id { get; }
}
