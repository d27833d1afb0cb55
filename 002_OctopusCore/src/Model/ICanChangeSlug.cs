/*
 * A slugged type whose slug can be replaced through ChangeSlug.
 */
namespace Octopus.Core.Model
{
    public interface ICanChangeSlug : IHaveSlug
    {
        void ChangeSlug(string slug);
    }
}
