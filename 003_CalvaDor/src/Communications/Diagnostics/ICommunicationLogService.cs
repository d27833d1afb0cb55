using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halibut.ServiceModel;
using Octopus.Core.Resources;

namespace CalvaDor.Communications.Diagnostics
{
    /// <summary>
    /// By its contract this never throws on failure and returns an empty list instead.
    /// </summary>
    public interface ICommunicationLogService
    {
        /// <summary>
        /// Retrieves diagnostics records from a remote endpoint
        /// </summary>
        /// <param name="endpointUri">The uri of the polling tentacle so that a client can be created to send the message</param>
        /// <param name="endpointThumbprint">The thumbprint of the polling tentacle to ensure you're talking to the correct one</param>
        /// <returns>A list of activity logs from the remote endpoint, or an empty list in the case of failure.</returns>
        List<ActivityLogElement> GetLogsForEndpoint(string endpointUri, string endpointThumbprint);
    }

    /// <summary>
    /// Async form of the log lookup that takes a cancellation token.
    /// </summary>
    public interface IAsyncCommunicationLogService
    {
        /// <summary>
        /// Unlike the sync form, this contract does not promise an empty list on failure.
        /// </summary>
        Task<List<ActivityLogElement>> GetLogsForEndpointAsync(string endpointUri,
            string endpointThumbprint,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// Takes Halibut proxy request options in place of a cancellation token.
    /// </summary>
    public interface IAsyncClientCommunicationLogService
    {
        Task<List<ActivityLogElement>> GetLogsForEndpointAsync(string endpointUri,
            string endpointThumbprint,
            HalibutProxyRequestOptions halibutProxyRequestOptions);
    }
}
