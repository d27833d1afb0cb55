/*
 * Verifying a management-certificate Azure account always fails: Verify throws unconditionally, so
 * callers get the exception's message instead of a connection test.
 */
using System;
using Octopus.Core.Model.Environments.Accounts;


namespace CalvaDor.Orchestration.TestAccount
{
    public class AzureSubscriptionAccountVerifier : BaseAccountVerifier<AzureAccount>
    {
        public override void Verify(AzureAccount account)
        { 
            throw new Exception("Azure Management Certificates can no longer be verified through Octopus. Azure Management Certificates are being deprecated and Azure Service Principals are now recommended for authentication.");
        }
    }
}
