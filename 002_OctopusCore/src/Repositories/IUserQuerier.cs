/*
 * Finds a user by identification token in synchronous and async forms, and looks up an API key
 * from its string. Each of these may return null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model.User;

namespace Octopus.Core.Repositories
{
    public interface IUserQuerier
    {
        IUser? GetByIdentificationToken(Guid identificationToken);
        Task<IUser?> GetByIdentificationTokenAsync(Guid identificationToken, CancellationToken cancellationToken);
        Task<UserApiKey?> TryGetByApiKey(string apiKey, CancellationToken cancellationToken);
    }
}
