/*
 * Describes whether a license feature is licensed, expired, missing or unknown, along with day
 * counts. Every factory method goes through one private constructor that takes a signed day
 * offset: a licensed state passes its remaining days negated, an expired state passes the days
 * since expiry, and the constructor splits that sign back into DaysRemaining or ExpiredDaysAgo.
 */
namespace Octopus.Core.Features.Licensing;

public class LicenseFeatureState
{
    public LicenseFeatureStatus Status { get; init; }

    /// <summary>
    /// This will be 0 or more. 
    /// </summary>
    public int? DaysRemaining { get; init; }

    /// <summary>
    /// This will always 0 or more
    /// </summary>
    public int? ExpiredDaysAgo { get; init; }

    public bool IsLicenced => Status == LicenseFeatureStatus.Licensed;

    public bool IsExpired => Status == LicenseFeatureStatus.Expired;

    public bool DoesNotHaveFeature => Status == LicenseFeatureStatus.DoesNotHaveFeature;

    LicenseFeatureState(LicenseFeatureStatus status, int? expiredDaysAgo = null)
    {
        Status = status;

        // The unknown and missing-feature states pass no offset, so both day properties stay null.
        // For example, CreateLicencedState(5) passes -5, giving DaysRemaining 5 and ExpiredDaysAgo
        // null. CreateExpiredState(3) gives ExpiredDaysAgo 3 and DaysRemaining 0. An offset of 0
        // sets both to 0.
        if (expiredDaysAgo.HasValue)
        {
            if (expiredDaysAgo < 0)
            {
                DaysRemaining = -expiredDaysAgo;
                ExpiredDaysAgo = null;
            }
            else if (expiredDaysAgo > 0)
            {
                ExpiredDaysAgo = expiredDaysAgo;
                DaysRemaining = 0;
            }
            else
            {
                DaysRemaining = 0;
                ExpiredDaysAgo = 0;
            }
        }
    }

    public static LicenseFeatureState CreateUnknownFeatureState()
    {
        return new LicenseFeatureState(LicenseFeatureStatus.Unknown);
    }
    
    public static LicenseFeatureState CreateDoesNotHaveFeatureState()
    {
        return new LicenseFeatureState(LicenseFeatureStatus.DoesNotHaveFeature);
    }

    public static LicenseFeatureState CreateLicencedState(int daysRemaining)
    {
        return new LicenseFeatureState(LicenseFeatureStatus.Licensed, -daysRemaining);
    }

    public static LicenseFeatureState CreateExpiredState(int expiredDaysAgo)
    {
        return new LicenseFeatureState(LicenseFeatureStatus.Expired, expiredDaysAgo);
    }
}
