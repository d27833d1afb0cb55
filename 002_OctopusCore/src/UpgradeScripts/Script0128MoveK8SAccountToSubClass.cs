/*
 * Moves the account and client certificate settings in each Kubernetes machine's stored JSON
 * endpoint into a nested Authentication object. Execute reads each Machine row with that
 * communication style and parses its JSON. It runs the account step, then the certificate step, on
 * the Endpoint object, and writes the JSON back by id. Both steps use AddAuthenticationKey to get
 * or create the nested object. Rows without an Endpoint key are skipped and not written.
 */
using System;
using System.Data;
using DbUp.Builder;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

internal class Script0128MoveK8SAccountToSubClass : DbCommandUpgradeScript
{
    const string SelectFeaturesSql =
        "SELECT [Id], [JSON] FROM [dbo].[Machine] WHERE CommunicationStyle = 'Kubernetes'";

    const string Authentication = nameof(Authentication);
    const string AccountId = nameof(AccountId);
    const string Endpoint = nameof(Endpoint);
    const string ClientCertificate = nameof(ClientCertificate);

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        using (var spc = commandFactory())
        {
            spc.CommandText = SelectFeaturesSql;
            using (var reader = spc.ExecuteReader())
            {
                while (reader.Read())
                {
                    var machineId = reader.GetString(0);
                    var jsonValue = reader.GetString(1);
                    var machine = JObject.Parse(jsonValue);

                    if (!machine.TryGetValue(Endpoint, out var endpoint))
                    {
                        continue;
                    }

                    // A non-object Endpoint is left as is, but the row is still rewritten below.
                    if (endpoint is JObject endpointObject)
                    {
                        // The account step runs first. A non-blank AccountId also drops
                        // ClientCertificate, so the certificate step finds nothing and the account
                        // wins. For example, {AccountId:"a1", ClientCertificate:"c1"} becomes
                        // {Authentication:{AuthenticationType:"KubernetesStandard",
                        // AccountId:"a1"}}.
                        ProcessAccountId(endpointObject);
                        ProcessClientCertificate(endpointObject);
                    }

                    commandFactory.UpdateJson("Machine", machineId, machine.ToString());
                }
            }
        }
    }

    private void ProcessClientCertificate(JObject endpointObject)
    {
        if (endpointObject.TryGetValue(ClientCertificate, out var clientCertificate))
        {
            // A blank or whitespace certificate is just removed, and no Authentication entry is
            // created.
            if (!string.IsNullOrWhiteSpace(clientCertificate.ToString()))
            {
                var authentication = AddAuthenticationKey(endpointObject);

                authentication["AuthenticationType"] = "KubernetesCertificate";
                authentication[ClientCertificate] = clientCertificate;
            }

            endpointObject.Remove(ClientCertificate);
        }
    }

    private void ProcessAccountId(JObject endpointObject)
    {
        if (endpointObject.TryGetValue(AccountId, out var accountId))
        {
            if (!string.IsNullOrWhiteSpace(accountId.ToString()))
            {
                var authentication = AddAuthenticationKey(endpointObject);

                authentication["AuthenticationType"] = "KubernetesStandard";
                authentication[AccountId] = accountId;

                endpointObject.Remove(ClientCertificate);
            }

            endpointObject.Remove(AccountId);
        }
    }

    private JObject AddAuthenticationKey(JObject endpoint)
    {
        // A non-object Authentication value is dropped so a new object replaces it. An existing
        // object is reused and keeps any keys already in it.
        if (endpoint.TryGetValue(Authentication, out var authentication) && authentication is not JObject)
        {
            endpoint.Remove(Authentication);
        }

        if (!endpoint.TryGetValue(Authentication, out authentication) || authentication is not JObject)
        {
            var authenticationObj = new JObject();

            endpoint.Add(Authentication, authenticationObj);

            return authenticationObj;
        }

        return (JObject)authentication;
    }
}
