/*
 * Replaces the git persistence settings of the platform hub connection. After the platform hub
 * toggle check, it loads the stored configuration under a fixed id, asserts the caller may update
 * it, and validates the incoming settings. It then hands the settings to the configuration store,
 * with the existing stored credentials passed into the conversion. The response echoes the
 * submitted settings resource rather than reading back what was stored.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.PlatformHub;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class ModifyPlatformHubConnectionBffCommandHandler : IHandleCommand<ModifyPlatformHubConnectionBffCommand, ModifyPlatformHubConnectionBffResponse>
    {
        readonly IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore;
        readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationStore;
        readonly PlatformHubFeatureTogglesProvider platformHubFeatureTogglesProvider;
        readonly IAccessChecker<PlatformHubConnectionConfiguration> accessChecker;

        public ModifyPlatformHubConnectionBffCommandHandler(
            IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationStore,
            PlatformHubFeatureTogglesProvider platformHubFeatureTogglesProvider,
            IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionConfigurationDocumentStore,
            IAccessChecker<PlatformHubConnectionConfiguration> accessChecker)
        {
            this.platformHubConnectionConfigurationStore = platformHubConnectionConfigurationStore;
            this.platformHubFeatureTogglesProvider = platformHubFeatureTogglesProvider;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.accessChecker = accessChecker;
        }

        public async Task<ModifyPlatformHubConnectionBffResponse> Handle(ModifyPlatformHubConnectionBffCommand command, CancellationToken cancellationToken)
        {
            var platformHubFeatureToggles = await platformHubFeatureTogglesProvider.Get(cancellationToken);
            // This gate uses the platform hub toggles, not the Blueprints toggle that the other
            // handlers here check.
            if (!platformHubFeatureToggles.Enabled)
                throw new EntityNotFoundException();

            // The same fixed id that the variable-names handler turns into a connection id; there
            // is one configuration document for the connection.
            var existingPlatformHubConnectionConfiguration = await platformHubConnectionConfigurationDocumentStore.GetAsync("platformhubconnection", cancellationToken);
            // The access check runs against the stored configuration before the incoming settings
            // are validated.
            accessChecker.AssertCanUpdate(existingPlatformHubConnectionConfiguration);
            ValidatePersistenceSettings(command.PersistenceSettings);

            // The existing configuration's credentials are passed into ToGitPersistenceSettings
            // alongside the new resource, so this line depends on the stored configuration having
            // persistence settings.
            await platformHubConnectionConfigurationStore.ChangePersistenceSettings(command.PersistenceSettings.ToGitPersistenceSettings(existingPlatformHubConnectionConfiguration.PersistenceSettings.Credentials), cancellationToken);

            return new ModifyPlatformHubConnectionBffResponse(command.PersistenceSettings);
        }

        /// <summary>
        /// Checks the rules in order (URL, credentials, default branch, base path) and throws a
        /// DomainException with a specific message on the first one that fails.
        /// </summary>
        private void ValidatePersistenceSettings(GitPersistenceSettingsResource settings)
        {
            if (string.IsNullOrWhiteSpace(settings.Url))
                throw new DomainException("A URL must be provided.");

            // Only username/password credentials are checked here; any other credential type
            // passes this step unchanged.
            if (settings.Credentials is UsernamePasswordGitCredentialUsageResource usernamePasswordProjectGitCredentialResource)
            {
                // The password must be non-null, report HasValue, and have a NewValue that is not
                // exactly the empty string. Example: a NewValue of "" fails, but a NewValue of " "
                // passes, because only the exact empty string is compared.
                if (string.IsNullOrWhiteSpace(usernamePasswordProjectGitCredentialResource.Username) || usernamePasswordProjectGitCredentialResource.Password is null || !usernamePasswordProjectGitCredentialResource.Password.HasValue || usernamePasswordProjectGitCredentialResource.Password.NewValue == string.Empty)
                    throw new DomainException("Authentication details must be provided.");
            }

            // Both a missing DefaultBranch wrapper and a blank or whitespace Value inside it are
            // rejected.
            if (settings.DefaultBranch is null || string.IsNullOrWhiteSpace(settings.DefaultBranch.Value))
                throw new DomainException("A default branch must be provided.");

            // BasePath follows the same rule as DefaultBranch: the wrapper must exist and its
            // Value must not be blank.
            if (settings.BasePath is null || string.IsNullOrWhiteSpace(settings.BasePath.Value))
                throw new DomainException("A base path must be provided.");
        }
    }
}
