/*
 * Adds an Icon to the logo contract; HasIconLogo returns true whenever Icon is non-null.
 */
using Octopus.Core.Model.Icons;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public interface IHaveIconLogo : IHaveLogo
    {
        Icon Icon { get; }

        bool HasIconLogo()
        {
            return Icon != null;
        }
    }
}
