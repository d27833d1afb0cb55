/*
 * Converts the result of a license check into the license usage resource. Each limit status
 * becomes a usage entry, ordered by descending Disposition and then by display name. Entry names
 * are adjusted for PTM licenses, and machine-target limits get a usage description. The PTM flag
 * is computed once from the effective license key and drives both the names and the resource's
 * IsPtm value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;


namespace Octopus.Core.Mapping.Mappings.LicensesUsageMappings
{
    public static class LicenseCheckResultExtensionMethods
    {
        public static LicenseUsageResource ToLicenseUsageResource(this LicenseCheckResult licenseCheckResult)
        {
            // This single flag is passed to every limit's name lookup and also stored on the
            // resource.
            var isPtm = licenseCheckResult.EffectiveLicenseKey.IsPtm();

            // The Id is the fixed string LicenseUsage, not anything taken from the check result.
            var resource = new LicenseUsageResource
            {
                Id = "LicenseUsage",

                Limits = licenseCheckResult.Limits
                    .OrderByDescending(l => l.Disposition)
                    .ThenBy(l => l.Limit.DisplayName)
                    .Select(l => new LicenseLimitUsageResource
                    {
                        Name = GetLicenseLimitName(l.Limit, isPtm),
                        EffectiveLimit = l.Limit.EffectiveLimit,
                        LicensedLimit = l.Limit.LicensedLimit,
                        EffectiveLimitDescription = l.Limit.EffectiveLimitDescription,
                        LicenseLimitDescription = l.Limit.LicenseLimitDescription,
                        IsUnlimited = l.Limit.IsUnlimited,
                        CurrentUsage = l.CurrentUsage,
                        Message = l.Message,
                        Disposition = l.Disposition,
                        LimitStatus = l.Limit.GetLimitStatus(l.CurrentUsage),
                        LimitUsageDescription = GetLimitUsageMessage(l),
                        TargetTypes = l.Limit is TargetsLicenseLimit targetLimit ? targetLimit.TargetTypes : Array.Empty<string>()
                    })
                    .ToArray(),
                IsPtm = isPtm
            };

            resource.Links.Add("Self", UrlTemplate.Resolve(Route.Api.ForSystem().Licenses.CurrentUsage, new { }));

            return resource;
        }

        /// <summary>
        /// Only target limits get a description; any other limit returns an empty string.
        /// </summary>
        static string GetLimitUsageMessage(LicenseLimitStatus l)
        {
            if (l.Limit is TargetsLicenseLimit targetLimit)
            {
                // Maps target type ids to display names, ignoring case, for polling Tentacle,
                // listening Tentacle and SSH targets.
                var targetTypeDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id, PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.DisplayName },
                    { ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id, ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.DisplayName },
                    { DeploymentTargetType.Ssh.Id, DeploymentTargetType.Ssh.DisplayName }
                };
            
                // The target types are sorted in descending order, so the joined list is in that
                // order.
                var targetTypes = targetLimit.TargetTypes.OrderByDescending(t => t).ToList();
                // With no target types, every known display name is listed. Otherwise each type
                // shows its display name when the lookup knows it, or its raw id when it does not.
                // For example, a single unknown type Foo gives "Machines include Foo deployment
                // targets."
                var targetTypeDescription = string.Join(", ", (!targetTypes.Any() ? targetTypeDescriptions.Values : targetTypes.Select(tt => targetTypeDescriptions.ContainsKey(tt) ? targetTypeDescriptions[tt] : tt)));
                return $"This is the number of unique machines for the system. Machines include {targetTypeDescription} deployment targets.";
            }

            return "";
        }

        /// <summary>
        /// Limit names depend on the license type.
        /// </summary>
        static string GetLicenseLimitName(Features.Licensing.LicenseKeys.LicenseLimit limit, bool isPtm)
        {
            // For non-PTM licenses the display name is always used.
            if (!isPtm)
            {
                return limit.DisplayName;
            }
            
            // For PTM licenses, target limits are named Machines and task limits Task Cap. Any
            // other limit keeps its display name.
            switch (limit)
            {
                case TargetsLicenseLimit _ when isPtm:
                    return "Machines";
                case TaskLicenseLimit _ when isPtm:
                    return "Task Cap";
                default:
                    return limit.DisplayName;
            }
        }
    }
}
