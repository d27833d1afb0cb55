/*
 * Returns the distinct endpoint thumbprints of machines and workers whose stored JSON marks them
 * either as 'TentacleActive' targets or as 'KubernetesTentacle' targets in 'Polling' communication
 * mode, each with a non-empty Uri and thumbprint. The whole lookup is one raw SQL statement run
 * inside a store transaction, and its rows are read into a list before the transaction is
 * disposed. PollingEndpointDistributor uses this list as its set of trusted polling clients.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Communications;

public class PollingTentacleRetriever(IRawRelationalStore store) : IPollingTentacleRetriever
{
    /// <summary>
    /// Duplicates are removed by UNION: a thumbprint found on several records, or in both the
    /// machine and worker tables, is returned once. When nothing matches, the result is an empty
    /// list.
    /// </summary>
    public IEnumerable<string> GetPollingTentacleThumbprints()
    {
        // The transaction is disposed when the method returns, so ToList must run the query before
        // then. Returning the deferred query instead would execute it after disposal.
        using var transaction = store.BeginTransaction($"{nameof(PollingTentacleRetriever)}.{nameof(GetPollingTentacleThumbprints)}");

        // Each half reads fields from the [json] column with Json_value, which yields NULL for a
        // missing path, so records without the endpoint fields fail the IS NOT NULL checks. The
        // halves differ in where the fields live: plain tentacles keep Thumbprint and Uri directly
        // under Endpoint, while Kubernetes tentacles nest them, together with CommunicationMode,
        // under Endpoint.TentacleEndpointConfiguration. For example, a Kubernetes worker with
        // CommunicationMode 'Listening' is dropped, as is a TentacleActive machine with an empty
        // Uri. Only the thumbprint column reaches the result; NAME is selected but not returned.
        return transaction.DbContext.Database.SqlQueryRaw<string>($"""
                                                                    SELECT thumbprint
                                                                    FROM   (SELECT NAME,
                                                                                   Json_value([json], '$.Endpoint.Thumbprint') AS Thumbprint,
                                                                                   Json_value([json], '$.Endpoint.DeploymentTargetType') AS DeploymentTargetType,
                                                                                   Json_value([json], '$.Endpoint.Uri') AS Uri
                                                                            FROM   machine
                                                                            UNION
                                                                            SELECT NAME,
                                                                                   Json_value([json], '$.Endpoint.Thumbprint') AS Thumbprint,
                                                                                   Json_value([json], '$.Endpoint.DeploymentTargetType') AS DeploymentTargetType,
                                                                                   Json_value([json], '$.Endpoint.Uri') AS Uri
                                                                            FROM   worker) AS d
                                                                    WHERE  d.deploymenttargettype = 'TentacleActive'
                                                                           AND d.uri IS NOT NULL
                                                                           AND d.uri <> ''
                                                                           AND d.thumbprint IS NOT NULL
                                                                           AND d.thumbprint <> ''
                                                                    UNION
                                                                    SELECT thumbprint
                                                                    FROM   (SELECT NAME,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.Thumbprint') AS Thumbprint,
                                                                                   Json_value([json], '$.Endpoint.DeploymentTargetType') AS DeploymentTargetType,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.Uri')AS Uri,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.CommunicationMode') AS CommunicationMode
                                                                            FROM   machine
                                                                            UNION
                                                                            SELECT NAME,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.Thumbprint') AS Thumbprint,
                                                                                   Json_value([json], '$.Endpoint.DeploymentTargetType') AS DeploymentTargetType,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.Uri')AS Uri,
                                                                                   Json_value([json], '$.Endpoint.TentacleEndpointConfiguration.CommunicationMode') AS CommunicationMode
                                                                            FROM   worker) AS d
                                                                    WHERE  d.deploymenttargettype = 'KubernetesTentacle'
                                                                           AND d.communicationmode = 'Polling'
                                                                           AND d.uri IS NOT NULL
                                                                           AND d.uri <> ''
                                                                           AND d.thumbprint IS NOT NULL
                                                                           AND d.thumbprint <> ''
                                                                    """).ToList();
    }
}
