namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

/// <summary>
/// A build of the deployment tool, named by its package id (the platform is appended to it to find
/// the package). Two flavours are the same when their ids are.
/// </summary>
public sealed class CalamariFlavour : IEquatable<CalamariFlavour>
{
    public CalamariFlavour(string id)
    {
        Id = id;
    }

    public string Id { get; }

    public bool Equals(CalamariFlavour? other) => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as CalamariFlavour);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    public static bool operator ==(CalamariFlavour? left, CalamariFlavour? right) => Equals(left, right);

    public static bool operator !=(CalamariFlavour? left, CalamariFlavour? right) => !Equals(left, right);

    public override string ToString() => Id;
}
