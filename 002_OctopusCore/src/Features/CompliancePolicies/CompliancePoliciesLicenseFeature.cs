/*
 * Describes the time-limited license feature with id "Policies"; the parser builds it through
 * Create, which sets only the ValidTo date.
 */
using NodaTime;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.CompliancePolicies;
public class CompliancePoliciesLicenseFeature : TimeLimitedLicenseFeature
	{
		public static readonly LicenseFeatureId LicenseFeatureId = new LicenseFeatureId("Policies");
		public override LicenseFeatureId Id => LicenseFeatureId;

		public static CompliancePoliciesLicenseFeature Create(LocalDate validTo)
		{
			return new CompliancePoliciesLicenseFeature {ValidTo = validTo};
		}
	}
