/*
 * Groups the external route builders; only a user routes instance is exposed.
 */
namespace Octopus.Core.Routes;

public class ExternalRoutes
{
    public External.UserRoutes Users { get; } = new();
}
