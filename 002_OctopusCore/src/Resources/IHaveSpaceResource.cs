namespace Octopus.Core.Resources
{
    /// <summary>
    /// SpaceId has a setter, so callers can assign or change it.
    /// </summary>
    public interface IHaveSpaceResource
    {
        string SpaceId { get; set; }
    }
}
