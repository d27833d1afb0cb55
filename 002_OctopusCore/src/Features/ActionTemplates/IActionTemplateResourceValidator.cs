/*
 * Checks an action template's package feed and returns whether it is valid, with an optional
 * message.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates
{
    public interface IActionTemplateResourceValidator
    {
        (bool isValid, string? message) PackageFeedMustBeValid(ActionTemplateResource resource);
    }
}
