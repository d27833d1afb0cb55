/*
 * Marker attribute allowed on classes only; only its presence carries meaning.
 */
namespace Octopus.Core.Persistence.Database;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SplitQueryAttribute : Attribute
{
}
