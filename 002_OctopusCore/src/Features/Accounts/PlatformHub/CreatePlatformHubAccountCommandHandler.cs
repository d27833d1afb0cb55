/*
 * Creates a Platform Hub account. Handle first runs the process-templates licence check, then
 * refuses token and SSH key pair account types. It then builds the account through
 * CreateAccountFromCommand and runs the Azure certificate helpers on the incoming details. Finally
 * it validates the model, adds it to the store and returns the new id. A failed check or a failed
 * validation throws before the store is written to.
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
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub;

class CreatePlatformHubAccountCommandHandler : IHandleCommand<CreatePlatformHubAccountCommand, CreatePlatformHubAccountResponse>
{
    /// <summary>
    /// Looks up the provider for an AccountType; that provider's Mapper turns the incoming details
    /// resource into the stored details model.
    /// </summary>
    readonly AccountTypeRegistry accountTypeRegistry;
    readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;
    readonly IDocumentValidator<PlatformHubAccount> accountValidator;
    readonly ISlugProvider<PlatformHubAccount, string> slugProvider;
    readonly IIdAllocator idAllocator;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public CreatePlatformHubAccountCommandHandler(AccountTypeRegistry accountTypeRegistry,
        IDocumentStore<PlatformHubAccount, string> accountDocumentStore,
        IDocumentValidator<PlatformHubAccount> accountValidator,
        ISlugProvider<PlatformHubAccount, string> slugProvider,
        IIdAllocator idAllocator,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.accountTypeRegistry = accountTypeRegistry;
        this.accountDocumentStore = accountDocumentStore;
        this.accountValidator = accountValidator;
        this.slugProvider = slugProvider;
        this.idAllocator = idAllocator;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<CreatePlatformHubAccountResponse> Handle(CreatePlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        // The licence check comes first, so an unlicensed call fails before an id is allocated or
        // anything is stored.
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // Token and SSH key pair accounts are refused with a DomainException whose message names
        // the type. No id has been allocated at this point.
        if (command.Details.AccountType == AccountTypes.TokenAccountType || command.Details.AccountType == AccountTypes.SshKeyPairAccountType)
        {
            throw new Model.Exceptions.DomainException($"{command.Details.AccountType.Value} accounts are not supported in Platform Hub");
        }
        
        var model = await CreateAccountFromCommand(command, cancellationToken);
        
        // Both helpers take command.Details, the incoming resource, rather than the model built on
        // the previous line.
        AzureSubscriptionCertificateHelpers.AssertProvidedCertificateHasPrivateKey(command.Details);
        AzureSubscriptionCertificateHelpers.PopulateCertificateIfNeeded(command.Details, command.Name);
        
        // If validation fails, a DomainValidationException carrying the result is thrown and the
        // store is never touched.
        var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new Model.Exceptions.DomainValidationException(validationResult);
        }

        await accountDocumentStore.Add(model, cancellationToken);
        
        return new CreatePlatformHubAccountResponse(model.Id.ToAccountId());
    }

    async Task<PlatformHubAccount> CreateAccountFromCommand(CreatePlatformHubAccountCommand command,
        CancellationToken cancellationToken)
    {
        // The id is allocated under the base Account type rather than PlatformHubAccount, and the
        // result is cast to AccountId.
        var id = (AccountId)await idAllocator.AllocateIdAsync(typeof(Model.Accounts.Account), typeof(AccountId), cancellationToken);

        // A slug given on the command is used as it is. If it is null or empty, one is derived
        // from the name, scoped system-wide for Platform Hub accounts.
        var slug = !string.IsNullOrEmpty(command.Slug)
            ? command.Slug
            : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSystem<PlatformHubAccount>(), cancellationToken);

        // Null is passed as the existing details because a brand-new account has no previous
        // details to merge with.
        var accountDetails = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType)
            .Mapper.CreateModel(command.Details, null);

        // Only the name is trimmed, so a name of "  Prod  " is stored as "Prod".
        var account = new PlatformHubAccount(id, command.Name.Trim(), slug, accountDetails);
        account.ChangeDescription(command.Description);
        return account;
    }
}
