/*
 * Message-contract resource holding a license's text and serial number as strings.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class LicenseResource : Resource
    {
        public string LicenseText { get; set; }

        public string SerialNumber { get; set; }
    }
}
