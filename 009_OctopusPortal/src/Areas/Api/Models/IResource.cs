/*
 * Contract for API resources: each one exposes its collection of hypermedia links.
 */
namespace Octopus.Portal.Areas.Api.Models
{
    public interface IResource
    {
        LinkCollection Links { get; }
    }
}
