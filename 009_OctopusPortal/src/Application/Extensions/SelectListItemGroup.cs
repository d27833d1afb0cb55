/*
 * A select list item that also carries a group label.
 */
using System.Web.Mvc;

namespace Octopus.Portal.Application.Extensions
{
    public class SelectListItemGroup : SelectListItem
    {
        public string Group { get; set; }
    }
}
