/*
 * Validates a posted license form. License text is required unless the free version is chosen.
 * Non-blank text must also parse as XML and pass the injected ILicenseVerifier's signature check.
 */
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using FluentValidation;
using Octopus.Core.Licensing;

namespace Octopus.Portal.Areas.Configuration.Models.Licenses
{
    public class EditLicensePostModelValidator : AbstractValidator<EditLicensePostModel>
    {
        private readonly ILicenseVerifier verifier;

        public EditLicensePostModelValidator(ILicenseVerifier verifier)
        {
            this.verifier = verifier;

            // Blank text is reported only by this rule, because the signature rule below is
            // limited to non-blank text.
            RuleFor(m => m.LicenseText)
               .NotEmpty()
               .When(m => !m.UseFreeVersion)
               .WithMessage("Please enter a license key.");

            // For example, text that is not XML fails here with the invalid-key message instead of
            // throwing.
            RuleFor(m => m.LicenseText)
               .Must(HaveAValidSignature)
               .When(m => !m.UseFreeVersion && !string.IsNullOrWhiteSpace(m.LicenseText))
               .WithMessage("The license key you provided does not appear to be valid. Please contact support@vendor.example.");
        }

        private bool HaveAValidSignature(string licenseText)
        {
            // IsValidXml runs before XDocument.Parse in the third term, and && stops at the first
            // false, so that parse never sees bad XML.
            return !string.IsNullOrWhiteSpace(licenseText) && IsValidXml(licenseText) && verifier.VerifySignature(XDocument.Parse(licenseText));
        }

        private static bool IsValidXml(string licenseText)
        {
            try
            {
                // XDocument.Parse throws XmlException on malformed input, so reaching the
                // comparison already means the text parsed.
                return XDocument.Parse(licenseText) != null;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
