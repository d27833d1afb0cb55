/*
 * Reads users from the relational store, and each method uses its own transaction. Users can be
 * found by identification token, synchronously or asynchronously, or by API key. The API key path
 * loads the stored key by a document ID derived from the raw key, checks expiry and the hash, and
 * returns the key together with its user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Repositories;

public class UserQuerier : IUserQuerier
{
    readonly IRawRelationalStore relationalStore;
    readonly IClock clock;

    public UserQuerier(IRawRelationalStore relationalStore, IClock clock)
    {
        this.relationalStore = relationalStore;
        this.clock = clock;
    }

    public IUser? GetByIdentificationToken(Guid identificationToken)
    {
        using var transaction = relationalStore.BeginTransaction($"{nameof(UserQuerier)}.{nameof(GetByIdentificationTokenAsync)}");
        // Returns null when no user has this token.
        return transaction.Query<User>()
            .Where(u => u.IdentificationToken == identificationToken)
            .FirstOrDefault();
    }

    public async Task<IUser?> GetByIdentificationTokenAsync(Guid identificationToken, CancellationToken cancellationToken)
    {
        using var transaction = await relationalStore.BeginTransactionAsync($"{nameof(UserQuerier)}.{nameof(GetByIdentificationTokenAsync)}", cancellationToken);
        return await transaction.Query<User>()
            .Where(u => u.IdentificationToken == identificationToken)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<UserApiKey?> TryGetByApiKey(string apiKey, CancellationToken cancellationToken)
    {
        using var transaction = await relationalStore.BeginTransactionAsync($"{nameof(UserQuerier)}.{nameof(TryGetByApiKey)}", cancellationToken);
        
        var apiKeyId = ApiKey.GetDocumentId(apiKey);
        var storedApiKey = await transaction.LoadAsync<ApiKey, string>(apiKeyId, cancellationToken);
        
        // Missing and expired keys both return null, so a caller cannot tell them apart.
        if (storedApiKey == null || storedApiKey.IsExpired(clock))
            return null;

        var verificationResult = PasswordHasher.Verify(apiKey, storedApiKey.ApiKeyHashed);
        if (verificationResult == PasswordVerificationResult.Bad)
            return null;

        // A correct key stored under an older hash scheme is re-hashed and committed before the
        // user is loaded. This is the only write the method makes.
        if (verificationResult == PasswordVerificationResult.GoodRequiresUpgrade)
        {
            storedApiKey.UpgradeHash(apiKey);
            transaction.Update(storedApiKey);
            await transaction.CommitAsync(cancellationToken);
        }
        else if (verificationResult != PasswordVerificationResult.Good)
        {
            // Reached only for a verification result other than Bad, Good or GoodRequiresUpgrade.
            throw new InvalidOperationException("Unhandled PasswordVerificationResult value");
        }

        var user = await transaction.LoadAsync<User, UserId>(storedApiKey.UserId, cancellationToken);
        // A valid key whose user does not load still yields null.
        return user != null ? new UserApiKey(user, storedApiKey) : null;
    }
}

/// <summary>
/// Pairs the user with the API key that authenticated it. Both are set once in the constructor.
/// </summary>
public class UserApiKey
{
    public UserApiKey(IUser user, ApiKey apiKey)
    {
        User = user;
        ApiKey = apiKey;
    }

    public IUser User { get; }
    public ApiKey ApiKey { get; }
}
