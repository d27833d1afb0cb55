/*
 * Entity with a last-modified timestamp that is moved forward through BumpLastModified.
 */
namespace Octopus.Core.Model;

public interface IEntity
{
    DateTimeOffset LastModified { get; }

    void BumpLastModified(DateTimeOffset lastModified);
}
