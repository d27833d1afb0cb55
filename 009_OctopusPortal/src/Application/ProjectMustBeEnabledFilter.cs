/*
 * Declares an action filter attribute with no overrides, so applying it leaves action execution
 * unchanged.
 */
using System.Web.Mvc;

namespace Octopus.Portal.Application
{
    public class ProjectMustBeEnabledFilter : ActionFilterAttribute
    {
    }
}
