using FluentValidation;
using Octopus.Core.WebPortal;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// The validator the migrator's WebPortalConfigurationImporter checks the imported portal
    /// configuration with. Nothing around the document constrains its values, so it has no rules.
    /// </summary>
    public class WebPortalConfigurationValidator : AbstractValidator<WebPortalConfiguration>, IDocumentValidator<WebPortalConfiguration>
    {
    }
}
