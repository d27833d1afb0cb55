/*
 * Checks an AWS access key pair by calling the Security Token Service GetCallerIdentity operation
 * and blocking on it; bad credentials surface as an exception, wrapped in an AggregateException by
 * Wait, and success returns nothing.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Octopus.Core.Model.Environments.Accounts;

namespace CalvaDor.Orchestration.TestAccount
{
    public class AmazonWebServicesAccountVerifier : BaseAccountVerifier<AmazonWebServicesAccount>
    {
        public override void Verify(AmazonWebServicesAccount account)
        {
            using (var client = new AmazonSecurityTokenServiceClient(new BasicAWSCredentials(account.AccessKey, account.SecretKey)))
            {
                client.GetCallerIdentityAsync(new GetCallerIdentityRequest()).Wait();
            }
        }
    }
}
