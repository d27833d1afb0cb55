/*
 * Identifies a license feature by a string, using the case-insensitive tiny-type base.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Licensing.LicenseKeys;

public class LicenseFeatureId : CaseInsensitiveStringTinyType
{
    public LicenseFeatureId(string value) : base(value)
    {
    }
}
