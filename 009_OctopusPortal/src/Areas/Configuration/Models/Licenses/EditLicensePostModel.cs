/*
 * Carries what the license form posts back: a free-version switch and the license text.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Licenses
{
    public class EditLicensePostModel
    {
        /// <summary>
        /// When true, the validator skips both LicenseText rules and SaveLicenseCommand deletes the
        /// stored license.
        /// </summary>
        public bool UseFreeVersion { get; set; }

        public string LicenseText { get; set; }
    }
}
