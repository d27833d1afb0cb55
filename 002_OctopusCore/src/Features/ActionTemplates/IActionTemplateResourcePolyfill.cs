/*
 * Adjusts action template resources. It fills in package properties, optionally using the model,
 * and corrects steps that use deprecated properties.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates
{
    public interface IActionTemplateResourcePolyfill
    {
        void PolyfillPackageProperties(ActionTemplateResource resource, ActionTemplate? model = null);

        void CorrectStepWithDeprecatedProperties(ActionTemplateResource resource);
    }
}
