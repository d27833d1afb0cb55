/*
 * Serves a fixed icon set and its categories from two embedded JSON resources, and each is parsed
 * once on first use through a Lazy field. The id-keyed dictionary is built from the parsed list on
 * the first lookup. GetIconData checks the id, then renders the icon as a square SVG: a background
 * rectangle filled with the requested color, with the icon path drawn in white and centred on it.
 * The markup is returned as ASCII bytes. Categories are independent of the icon list and are
 * loaded only when first asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Icons;

namespace Octopus.Core.Features.Icons
{
    public class IconLoader : IIconLoader
    {
        private readonly Lazy<IconDetail[]> iconList;
        private readonly Lazy<Dictionary<string, IconDetail>> iconDetails;
        private readonly Lazy<Dictionary<string, string[]>> categories;

        public IconLoader(IconLoaderSerializer serializer)
        {
            iconList = new Lazy<IconDetail[]>(() =>
            {
                var resourceContents = ResourceReader.Read(typeof(IconLoader), "Resources.FontAwesome.icons.json");

                return serializer.FromJson<IconDetail[]>(resourceContents);
            });

            // ToDictionary throws if the resource holds duplicate ids, and because it uses the
            // default string comparer, lookups by Id are case-sensitive.
            iconDetails = new Lazy<Dictionary<string, IconDetail>>(() => IconList.ToDictionary(icon => icon.Id));

            categories = new Lazy<Dictionary<string, string[]>>(() =>
            {
                var resourceContents = ResourceReader.Read(typeof(IconLoader), "Resources.FontAwesome.categories.json");

                return serializer.FromJson<Dictionary<string, string[]>>(resourceContents);
            });
        }

        IEnumerable<IconDetail> IconList => iconList.Value;

        IDictionary<string, IconDetail> IconDetails => iconDetails.Value;

        IDictionary<string, string[]> Categories => categories.Value;

        public IEnumerable<IconDetail> GetAllIcons()
        {
            return IconList;
        }

        public bool ContainsIconId(string iconId)
        {
            return IconDetails.ContainsKey(iconId);
        }

        public byte[] GetIconData(Icon icon)
        {
            if (!IconDetails.ContainsKey(icon.Id))
            {
                // An unknown id throws not-found with the id attached as exception data, before
                // any rendering.
                throw new EntityNotFoundException($"Icon with ID '{icon.Id}' was not found.").WithData("IconId", icon.Id);
            }

            return Encoding.ASCII.GetBytes(GetStyledIcon(IconDetails[icon.Id], icon.Color));
        }

        public IDictionary<string, string[]> GetCategories()
        {
            return Categories;
        }

        private static string GetStyledIcon(IconDetail icon, string color)
        {
            //Using the max size for the height and width because we want a square icon and not a rectangle
            var maxSize = Math.Max(icon.IconWidth, icon.IconHeight) * 2;

            // For example, a 512 by 448 icon gives maxSize 1024, xOffset (1024-512)/2 = 256 and
            // yOffset (1024-448)/2 = 288, which centres the path inside the doubled square.
            var xOffset = (maxSize - icon.IconWidth) / 2;
            var yOffset = (maxSize - icon.IconHeight) / 2;

            // The color is HTML-encoded before it goes into the fill attribute, while the path
            // data is inserted as is. The viewBox sets the coordinate space, and the width and
            // height attributes fix the rendered size at 500.
            return $@"
            <svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 {maxSize} {maxSize}"" width=""500"" height=""500"">
                <rect width=""{maxSize}"" height=""{maxSize}"" fill=""{WebUtility.HtmlEncode(color)}"" />
                <path stroke=""white"" fill=""white"" width=""{icon.IconWidth}"" height=""{icon.IconHeight}"" transform=""translate({xOffset},{yOffset})"" d=""{icon.IconPath}""/>
            </svg>";
        }
    }
}
