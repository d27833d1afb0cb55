namespace Octopus.Core.Resources
{
    /// <summary>
    /// A resource that shows the slug of its document.
    /// </summary>
    public interface IHaveSlugResource
    {
        string Slug { get; }
    }
}
