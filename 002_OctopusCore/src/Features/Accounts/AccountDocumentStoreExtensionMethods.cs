/*
 * Looks up accounts whose Id or Name equals any supplied token, querying the store once per field
 * and merging the two result sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts
{
    public static class AccountDocumentStoreExtensionMethods
    {
        public static IReadOnlyCollection<Account> Find(this IDocumentStore<Account, string> documentStore, ReferenceCollection<AccountIdOrName> idsOrNames)
        {
            // A null collection throws; an empty one gives an empty token array, so neither filter
            // can match and an empty result comes back.
            if (idsOrNames == null) throw new ArgumentNullException(nameof(idsOrNames));

            var tokens = idsOrNames.Select(x => x.Value).ToArray();

            // A token can match one account's Id and a different account's Name, so both accounts
            // are returned.
            var byIds = documentStore.Query().Where(e => tokens.Contains(e.Id)).ToArray();
            var withClashingNames = documentStore.Query().Where(e => tokens.Contains(e.Name)).ToArray();

            // Union drops entries that the default equality comparer for Account treats as equal.
            return byIds.Union(withClashingNames).ToArray();
        }
    }
}
