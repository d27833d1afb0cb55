// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model;

/// <summary>
/// A projection of a document that refers to another one: enough of it (its id, and a name where
/// it has one) to report where the other document is used.
/// </summary>
public interface IUsageResult<out TKey> : IId<TKey>
{
}
