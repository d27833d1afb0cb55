/*
 * Sends trial requests asynchronously for a named type of feature.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.FeatureTrial
{
    public interface ITrialRequester
    {
        /// <summary>
        /// Marked Obsolete, so each remaining call site gets a compiler warning. RequestTrialV2
        /// takes the same feature type but no request URI.
        /// </summary>
        [Obsolete("Method will be removed when existing usages migrated to RequestTrialV2 - https://issues.example/story/118852/migrate-request-trial-with-zapier-to-use-workato")]
        Task RequestTrial( string requestUri, string typeOfFeature, CancellationToken cancellationToken );

        Task RequestTrialV2(string typeOfFeature, CancellationToken cancellationToken);

    }
}
