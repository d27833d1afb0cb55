/*
 * Reports how many service account OIDC identities use each token issuer. All identities are
 * loaded and grouped by issuer, with any trailing slashes removed. Each group becomes an
 * issuer-and-count pair, and the array of pairs is published under one telemetry key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServiceAccountOidcIdentities;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.ServiceAccountOidcIdentities;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class ServiceAccountOidcIdentitiesCollector : ISystemTelemetryCollector
    {
        readonly IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository;

        public ServiceAccountOidcIdentitiesCollector(IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository)
        {
            this.oidcIdentitiesRepository = oidcIdentitiesRepository;
        }

        public string TelemetryKey => "serviceaccountoidcidentities";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            var data = new KeyValuePair<string, object>(
                TelemetryKey,
                await GetServiceAccountOidcIdentityMetrics(cancellationToken)
            );
            return data;
        }

        async Task<ServiceAccountOidcIdentityMetric[]> GetServiceAccountOidcIdentityMetrics(CancellationToken cancellationToken)
        {
            // Grouping happens in memory after ToListAsync, so the normalizing method can run on
            // each loaded identity. With no identities the result is an empty array.
            return (await oidcIdentitiesRepository.Query().ToListAsync(cancellationToken))
                .GroupBy(GetNormalizedIssuer)
                .Select(group => new ServiceAccountOidcIdentityMetric
                {
                    issuer = group.Key,
                    count = group.Count()
                }).ToArray();
        }

        /// <summary>
        /// Trimming trailing slashes merges issuers that differ only by them. For example, an
        /// issuer string ending in "/" and the same string without it count as one group.
        /// </summary>
        string GetNormalizedIssuer(ServiceAccountOidcIdentity oidcIdentity)
        {
            return oidcIdentity.Issuer.ToString().TrimEnd('/');
        }


        public class ServiceAccountOidcIdentityMetric
        {
            public string issuer { get; set; }
            public int count { get; set; }
        }
    }

}
