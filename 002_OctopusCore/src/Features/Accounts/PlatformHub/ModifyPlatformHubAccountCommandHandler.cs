/*
 * Updates an existing Platform Hub account. Handle checks the process-templates licence, then runs
 * the Azure certificate helpers on the incoming details. MapToExisting then loads the stored
 * account and applies the new name, description, slug and details. The result is validated and
 * written back with Update. A failed validation throws before the store is written to.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.AzureCloudService;

namespace Octopus.Core.Features.Accounts.PlatformHub;

class ModifyPlatformHubAccountCommandHandler : IHandleCommand<ModifyPlatformHubAccountCommand, ModifyPlatformHubAccountResponse>
{
    readonly AccountTypeRegistry accountTypeRegistry;
    readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;
    readonly IDocumentValidator<PlatformHubAccount> accountValidator;
    readonly ISlugProvider<PlatformHubAccount, string> slugProvider;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
    
    public ModifyPlatformHubAccountCommandHandler(AccountTypeRegistry accountTypeRegistry,
        IDocumentStore<PlatformHubAccount, string> accountDocumentStore,
        IDocumentValidator<PlatformHubAccount> accountValidator,
        ISlugProvider<PlatformHubAccount, string> slugProvider,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.accountTypeRegistry = accountTypeRegistry;
        this.accountDocumentStore = accountDocumentStore;
        this.accountValidator = accountValidator;
        this.slugProvider = slugProvider;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<ModifyPlatformHubAccountResponse> Handle(ModifyPlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // These helpers run before MapToExisting, so the mapper receives the details after any
        // certificate has been filled in.
        AzureSubscriptionCertificateHelpers.AssertProvidedCertificateHasPrivateKey(command.Details);
        AzureSubscriptionCertificateHelpers.PopulateCertificateIfNeeded(command.Details, command.Name);
        
        var model = await MapToExisting(command, cancellationToken);
        
        var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new Model.Exceptions.DomainValidationException(validationResult);
        }
        
        await accountDocumentStore.Update(model, cancellationToken);
        
        return new ModifyPlatformHubAccountResponse();
    }

    /// <summary>
    /// Changes the loaded account in memory only; nothing is stored until Handle calls Update after
    /// validation passes.
    /// </summary>
    public async Task<PlatformHubAccount> MapToExisting(ModifyPlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        var account = await accountDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        account.ChangeName(command.Name);
        account.ChangeDescription(command.Description);

        // A slug given on the command replaces the current one. If it is null or empty, the slug
        // provider either keeps the account's existing slug or makes a new one, scoped
        // system-wide.
        var slug = !string.IsNullOrEmpty(command.Slug)
            ? command.Slug
            : await slugProvider.GetExistingOrNewSlug(account, SlugScoping.ForSystem<PlatformHubAccount>(), cancellationToken);

        account.ChangeSlug(slug);

        // The mapper is chosen by the account type named in the command. The account's current
        // details are passed as the existing model, whereas the create handler passes null.
        var detailsMapper = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType).Mapper;
        account.ChangeAccountDetails(detailsMapper.CreateModel(command.Details, account.Details));
        
        return account;
    }
}
