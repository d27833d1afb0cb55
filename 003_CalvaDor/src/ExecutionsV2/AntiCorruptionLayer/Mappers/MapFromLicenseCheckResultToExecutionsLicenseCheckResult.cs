/*
 * Builds an ExecutionsLicenseCheckResult from a LicenseCheckResult by mapping each task log
 * message. Each message keeps its text, and its disposition is translated value by value into the
 * executions enum.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Licensing;
using CalvaDor.ExecutionsV2.Model.Licensing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromLicenseCheckResultToExecutionsLicenseCheckResult
{
    public static ExecutionsLicenseCheckResult Map(LicenseCheckResult licenseCheckResult)
    {
        // ToList runs the mapping right away, so an unknown disposition throws during Map rather
        // than later. Empty TaskLogs give an empty list.
        return new ExecutionsLicenseCheckResult(licenseCheckResult.TaskLogs
            .Select(MapLicenseMessage)
            .ToList());
    }

    static ExecutionsLicenseMessage MapLicenseMessage(LicenseMessage licenseMessage)
    {
        return new ExecutionsLicenseMessage(MapDisposition(licenseMessage.Disposition), licenseMessage.Message);
    }

    /// <summary>
    /// Information, Notice, Warning and Error map one to one. Any other value, such as a cast
    /// integer outside the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    static ExecutionsLicenseMessageDisposition MapDisposition(LicenseMessageDisposition disposition)
    {
        return disposition switch
        {
            LicenseMessageDisposition.Information => ExecutionsLicenseMessageDisposition.Information,
            LicenseMessageDisposition.Notice => ExecutionsLicenseMessageDisposition.Notice,
            LicenseMessageDisposition.Warning => ExecutionsLicenseMessageDisposition.Warning,
            LicenseMessageDisposition.Error => ExecutionsLicenseMessageDisposition.Error,
            _ => throw new ArgumentOutOfRangeException(nameof(disposition), disposition, null)
        };
    }
}
