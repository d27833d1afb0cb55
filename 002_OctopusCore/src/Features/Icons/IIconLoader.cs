/*
 * Reads icons synchronously: raw bytes for an Icon, a check that an id exists, a map from string
 * keys to string arrays, and every icon's details.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Icons;

namespace Octopus.Core.Features.Icons
{
    public interface IIconLoader
    {
        byte[] GetIconData(Icon icon);

        bool ContainsIconId(string iconId);

        IDictionary<string, string[]> GetCategories();

        IEnumerable<IconDetail> GetAllIcons();
    }
}
