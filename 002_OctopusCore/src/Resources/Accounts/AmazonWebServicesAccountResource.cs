/*
 * Account resource holding an AWS access key and secret key, and reporting its type as
 * AmazonWebServicesAccount.
 */
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Accounts
{
    public class AmazonWebServicesAccountResource : AccountResource
    {
        public override AccountType AccountType => Resources.Accounts.AccountType.AmazonWebServicesAccount;

        [Trim]
        [Writeable]
        public string AccessKey { get; set; }
        
        /// <summary>
        /// The secret key is a SensitiveValue, while the access key is a plain string.
        /// </summary>
        [Trim] 
        [Writeable]
        public SensitiveValue SecretKey { get; set; }
    }
}
