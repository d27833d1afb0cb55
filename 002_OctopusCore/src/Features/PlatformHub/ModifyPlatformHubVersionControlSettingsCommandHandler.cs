/*
 * Replaces the stored Platform Hub git persistence settings. Handle runs the license check, builds
 * a settings resource from the command and loads the current configuration document under the
 * fixed ID "platformhubconnection". It then asserts the caller may update that document, validates
 * the new values and saves them through the configuration store. Reading uses the read-only
 * document store and writing uses the configuration store, and both act on the same configuration.
 */
using Octopus.Core.Features.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub
{
    public class ModifyPlatformHubVersionControlSettingsCommandHandler : IHandleCommand<ModifyPlatformHubVersionControlSettingsCommand, PlatformHubVersionControlSettingsResource>
    {
        readonly IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore;
        readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationStore;
        readonly IAccessChecker<PlatformHubConnectionConfiguration> accessChecker;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public ModifyPlatformHubVersionControlSettingsCommandHandler(
            IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationStore,
            IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore,
            IAccessChecker<PlatformHubConnectionConfiguration> accessChecker,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.platformHubConnectionConfigurationStore = platformHubConnectionConfigurationStore;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.accessChecker = accessChecker;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<PlatformHubVersionControlSettingsResource> Handle(ModifyPlatformHubVersionControlSettingsCommand command, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            // The resource is built first, so validation checks the same object that is converted,
            // saved and returned.
            var persistenceSettingsResource = new PlatformHubVersionControlSettingsResource(command.Credentials, command.DefaultBranch, command.BasePath)
            {
                Url = command.Url,
            };

            // The access check runs on the stored document before the new values are validated. A
            // caller without update rights therefore gets the access failure, not a validation
            // error.
            var currentSettings = await platformHubConnectionConfigurationDocumentStore.GetAsync("platformhubconnection", cancellationToken);
            accessChecker.AssertCanUpdate(currentSettings);
            ValidatePersistenceSettings(persistenceSettingsResource);

            // The stored credentials are passed to the conversion along with the new resource. The
            // value returned is the resource built from the command, not a reload of what was
            // saved.
            await platformHubConnectionConfigurationStore.ChangePersistenceSettings(persistenceSettingsResource.ToGitPersistenceSettings(currentSettings.PersistenceSettings.Credentials), cancellationToken);
            return persistenceSettingsResource;
        }

        /// <summary>
        /// Throws DomainException at the first failing check, in this order: URL, credentials,
        /// default branch, base path.
        /// </summary>
        void ValidatePersistenceSettings(PlatformHubVersionControlSettingsResource settings)
        {
            if (string.IsNullOrWhiteSpace(settings.Url))
            {
                throw new DomainException("A URL must be provided.");
            }

            // Only username/password credentials are checked; other credential kinds pass. For
            // example, username "ci" with Password null, with HasValue false, or with NewValue ""
            // throws each time, as does a blank username.
            if (settings.Credentials is UsernamePasswordGitCredentialUsageResource usernamePasswordsCredentialUsageResource)
            {
                if (string.IsNullOrWhiteSpace(usernamePasswordsCredentialUsageResource.Username)
                    || usernamePasswordsCredentialUsageResource.Password == null
                    || !usernamePasswordsCredentialUsageResource.Password.HasValue
                    || usernamePasswordsCredentialUsageResource.Password.NewValue == string.Empty)
                {
                    throw new DomainException("Authentication details must be provided.");
                }
            }

            // A missing branch object and a branch whose Value is whitespace are both rejected,
            // and the same holds for the base path below.
            if (settings.DefaultBranch == null || string.IsNullOrWhiteSpace(settings.DefaultBranch.Value))
            {
                throw new DomainException("A default branch must be provided.");
            }

            if (settings.BasePath == null || string.IsNullOrWhiteSpace(settings.BasePath.Value))
            {
                throw new DomainException("A base path must be provided.");
            }
        }
    }
}
