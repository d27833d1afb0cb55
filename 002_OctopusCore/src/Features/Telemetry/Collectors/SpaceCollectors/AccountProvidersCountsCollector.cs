/*
 * Gathers account feature-usage telemetry for one space or across every space partition. Both
 * public entry points scope the account store and pass it to a shared helper. The helper loads the
 * scoped accounts once and keeps only their details. It then asks each registered account type
 * provider to report its own named metrics from those details, and merges the results into one
 * dictionary keyed by metric name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class AccountProvidersCountsCollector : ISpaceTelemetryCollectionCollector
    {
        private readonly AccountTypeRegistry accountTypeRegistry;
        private readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;

        public AccountProvidersCountsCollector(AccountTypeRegistry accountTypeRegistry, IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore)
        {
            this.accountTypeRegistry = accountTypeRegistry;
            this.accountDocumentStore = accountDocumentStore;
        }

        public string TelemetryKey => "AccountProviders";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            return await GetAccountProviderCount(accountDocumentStore.ForSpace(spaceId), cancellationToken);
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            return await GetAccountProviderCount(accountDocumentStore.ForAllSpacePartitions(), cancellationToken);
        }

        private async Task<Dictionary<string, object>> GetAccountProviderCount(IReadOnlyDocumentStore<SpaceAccount, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // The whole scoped table is read and materialized once, so every provider filters the
            // same in-memory list instead of querying the store again.
            var accounts = (await scopedDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken)).Select(account => account.Details).ToList();
            var telemetry = new Dictionary<string, object>();
            // Metrics are merged with Add, so if two providers report the same name the method
            // throws instead of overwriting. With no providers, or none reporting anything, an
            // empty dictionary is returned.
            foreach (var accountTypeProvider in accountTypeRegistry.GetAllTypeProviders())
            foreach (var (name, value) in accountTypeProvider.GetFeatureUsage(new AccountMetricContext(accounts)))
                telemetry.Add(name, value);
            return telemetry;
        }
    }

    /// <summary>
    /// Read-only view handed to the providers; each provider gets a new instance, but all instances
    /// wrap the same shared list.
    /// </summary>
    class AccountMetricContext : IAccountMetricContext
    {
        readonly List<AccountDetails> accounts;

        public AccountMetricContext(List<AccountDetails> accounts)
        {
            this.accounts = accounts;
        }

        /// <summary>
        /// OfType filters by runtime type, so asking for a base details type also yields derived
        /// types. The sequence is evaluated lazily each time it is enumerated.
        /// </summary>
        public IEnumerable<T> GetAccountDetails<T>() where T : AccountDetails
        {
            return accounts.OfType<T>();
        }
    }
}
