/*
 * Aggregate domain exception built from messages alone, so its title is always null.
 */
namespace Octopus.Core.Model;

public class CannotDeleteReferencedResourceException : AggregateDomainException
{
    public CannotDeleteReferencedResourceException(string[] messages) : base(messages)
    {
    }
}
