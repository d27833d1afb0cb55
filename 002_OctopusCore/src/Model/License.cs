/*
 * Holds the license text. CurrentId gives the fixed document id used for the current license.
 */
namespace Octopus.Core.Model
{
    public class License 
    {
        public const string CurrentId = "license/current";
        
        public License(string licenseText)
        {
            LicenseText = licenseText;
        }

        public string Id { get; set; }

        public string LicenseText { get; set; }
    }
}
