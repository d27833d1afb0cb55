/*
 * Lets stored accounts be read back as the right Account subclass. It hands the base converter,
 * along with the master key encryption and relational mappings, a fixed table from type names to
 * classes and the name of the property holding that type name.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Security.MasterKey;
using Nevermore.Mapping;

namespace Octopus.Core.RelationalStorage
{
    public class AccountConverter : OctopusInheritedClassConverter<Account>
    {
        /// <summary>
        /// Keys are the values expected in the AccountType property, and they need not match the
        /// class name: "AzureSubscription" maps to AzureAccount. Only these six names are in the
        /// table.
        /// </summary>
        static readonly IDictionary<string, Type> Mappings = new Dictionary<string, Type>
        {
            {
                "UsernamePassword",
                typeof(UsernamePasswordAccount)
            },
            {
                "AzureSubscription",
                typeof(AzureAccount)
            },
            {
                "AzureServicePrincipal",
                typeof(AzureServicePrincipalAccount)
            },
            {
                "SshKeyPair",
                typeof(SshKeyPairAccount)
            },
            {
                "Token",
                typeof(TokenAccount)
            },
            {
                "AmazonWebServicesAccount",
                typeof(AmazonWebServicesAccount)
            }
        };

        public AccountConverter(IMasterKeyEncryption masterKey, RelationalMappings relationalMappings): base(masterKey, relationalMappings)
        {
        }

        protected override IDictionary<string, Type> DerivedTypeMappings => Mappings;
        /// <summary>
        /// The property whose value is looked up in Mappings to choose the subclass.
        /// </summary>
        protected override string TypeDesignatingPropertyName => "AccountType";
    }
}
