/*
 * Marks a model as a resource that exposes a collection of links.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public interface IResource
    {
        LinkCollection Links { get; }
    }
}
