// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model;

/// <summary>Marks a type that is stored in the database.</summary>
public interface ICanBePersisted
{
}

/// <summary>Something stored with an id of type <typeparamref name="TKey"/>.</summary>
public interface IId<out TKey> : ICanBePersisted
{
    TKey Id { get; }
}

/// <summary>Something with a string id.</summary>
public interface IId : IId<string>
{
}

/// <summary>Something with a name to show.</summary>
public interface INamed
{
    string Name { get; }
}

/// <summary>A stored document: it has an id and a name.</summary>
public interface IDocument<out TKey> : IId<TKey>, ICanBePersisted, INamed
{
}

/// <summary>A stored document with a string id.</summary>
public interface IDocument : IDocument<string>, IId
{
}
