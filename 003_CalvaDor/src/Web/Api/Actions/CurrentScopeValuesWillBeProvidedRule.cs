/*
 * Fills a variable set resource's scope values after loading, unless the resource already has
 * them, using the current transaction with all permissions. Filter applies the same step to each
 * resource and model pair in a list. InvalidatesETag returns true, marking the resource's ETag as
 * affected by the change.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using CalvaDor.Web.Infrastructure.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Api.Actions
{
    public class CurrentScopeValuesWillBeProvidedRule : ILoadRule, IFilterListRule<VariableSetResource, VariableSet>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public IOctopusRelationalStore Store { get; set; }
        public string Description { get { return "Unless the variable set is frozen, current scope values will be loaded from the installation."; } }
        public bool InvalidatesETag { get { return true; } }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            var vsResource = (VariableSetResource) resource;
            // Scope values that are already set are kept as they are and not loaded again.
            if (vsResource.ScopeValues != null) return;
            var vsModel = (VariableSet) model;

            // The provider gets the store, an all-permissions view of the transaction and the
            // model, with null as its last argument, and returns every scope value the set may
            // use.
            vsResource.ScopeValues = new VariableScopesProvider(Store, Transaction.AsUserWithAllPermissions(), vsModel, null).GetAvailableScopeValues();
        }

        public void Filter(IList<Tuple<VariableSetResource, VariableSet>> collection, ISpecialRuleContext context)
        {
            foreach (var item in collection)
            {
                // Tuples hold the resource first and the model second, so the order is swapped to
                // match Loaded.
                Loaded(item.Item2, item.Item1, context);
            }
        }
    }
}
