/*
 * Reads the built-in worker's custom run-as account from the key-value store and turns it into a
 * credential or a display name. Only the password is read with machine-key protection. A user name
 * that is null or whitespace means the default account.
 */
#nullable disable
using System;
using System.Net;
using Octopus.Configuration;

namespace Octopus.Core.Configuration
{
    public class BuiltInWorkerConfiguration : IBuiltInWorkerConfiguration
    {
        public const string UsernameKey = "Octopus.BuiltInWorker.CustomAccountUserName";
        public const string PasswordKey = "Octopus.BuiltInWorker.CustomAccountPassword";
        public const string DomainKey = "Octopus.BuiltInWorker.CustomAccountDomain";

        readonly IKeyValueStore settings;

        public BuiltInWorkerConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string CustomAccountUserName => settings.Get(UsernameKey, ProtectionLevel.None);

        public string CustomAccountPassword => settings.Get(PasswordKey, ProtectionLevel.MachineKey);

        public string CustomAccountDomain => settings.Get(DomainKey, ProtectionLevel.None);

        /// <summary>
        /// Only the user name decides this. A domain or password stored without a user name still
        /// counts as the default account.
        /// </summary>
        public bool IsUsingDefaultAccount => string.IsNullOrWhiteSpace(CustomAccountUserName);

        public bool IsUsingCustomAccount => !IsUsingDefaultAccount;

        /// <summary>
        /// Only the user name and domain keys are written, and the password key is not touched in
        /// the output store.
        /// </summary>
        public void CopyToExcludingPassword(IWritableKeyValueStore outputStore)
        {
            outputStore.Set(UsernameKey, CustomAccountUserName, ProtectionLevel.None);
            outputStore.Set(DomainKey, CustomAccountDomain, ProtectionLevel.None);
        }

        public NetworkCredential GetCredential()
        {
            // For the default account there is no credential, so callers must handle a null
            // return.
            if (IsUsingDefaultAccount)
            {
                return null;
            }

            return new NetworkCredential(CustomAccountUserName, CustomAccountPassword, CustomAccountDomain);
        }

        public string GetBuiltInWorkerUserDescription()
        {
            if (IsUsingDefaultAccount)
                return "the CalvaDor";

            return GetFormattedUsername();
        }

        /// <summary>
        /// For domain "CORP" and user "svc" this gives "CORP\svc". With a blank domain it falls
        /// back to the local machine name, for example "HOST\svc".
        /// </summary>
        public string GetFormattedUsername()
        {
            if (!string.IsNullOrWhiteSpace(CustomAccountDomain))
            {
                return $"{CustomAccountDomain}\\{CustomAccountUserName}";
            }

            return $"{Environment.MachineName}\\{CustomAccountUserName}";
        }
    }
}
