namespace Octopus.Core.Features.Machines;

/// <summary>
/// Names of links that resources of several kinds carry.
/// </summary>
public static class CommonResourceLinks
{
    public const string Machine = "Machine";
}
