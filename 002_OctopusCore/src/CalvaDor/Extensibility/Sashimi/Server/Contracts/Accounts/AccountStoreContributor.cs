namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Lets an extension take part when an account is stored: for the details it can contribute to, it
/// first validates the details resource, then may change it (given the account's name), and after the
/// resource is mapped may change the model's details. The account handlers run every registered
/// contributor in turn.
/// </summary>
public abstract class AccountStoreContributor
{
    public abstract bool CanContribute(AccountDetailsResource resource);

    public abstract AccountStoreContributorValidationResult ValidateResource(AccountDetailsResource resource);

    public abstract void ModifyResource(AccountDetailsResource resource, string accountName);

    public abstract void ModifyModel(AccountDetailsResource resource, AccountDetails details, string accountName);
}

/// <summary>
/// What a contributor's check of a details resource found: valid, or invalid with the message the
/// caller reports.
/// </summary>
public class AccountStoreContributorValidationResult
{
    AccountStoreContributorValidationResult(bool isValid, string? errorMessage)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }

    public static AccountStoreContributorValidationResult Valid() => new(true, null);

    public static AccountStoreContributorValidationResult Invalid(string errorMessage) => new(false, errorMessage);

    public bool IsValid { get; }

    public string? ErrorMessage { get; }
}
