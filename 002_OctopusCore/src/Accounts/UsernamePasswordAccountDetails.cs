/*
 * Defines the username and password account model and its API resource. The model publishes
 * Username and Password as account variables and supplies them as credentials. A variable that
 * references the account expands into Name.Username and Name.Password, with Password flagged
 * sensitive.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Accounts
{
    public class UsernamePasswordAccountDetails : AccountDetails, IExpandVariableForAccountDetails
    {
        public override AccountType AccountType => AccountTypes.UsernamePasswordAccountType;
        public string Username { get; init; }
        public SensitiveString Password { get; init; }

        /// <summary>
        /// Excluded from JSON because it is computed, not stored.
        /// </summary>
        [JsonIgnore] public VariableType ExpandsVariableType => UsernamePasswordVariableType.UsernamePasswordAccount;

        /// <summary>
        /// Expansion applies only when the ids are equal under ordinary string equality.
        /// </summary>
        public bool CanExpand(string id, string referencedEntityId) => id == referencedEntityId;

        public IEnumerable<(string Path, bool Sensitive)> GetVariableReferencePropertiesToExpand(VariableType
            variableType)
        {
            // Because this is an iterator, the check and its exception run only when the result is
            // first enumerated.
            if (variableType != ExpandsVariableType)
            {
                throw new InvalidOperationException($"Can only expand variables for type {ExpandsVariableType}");
            }
            yield return (nameof(Username), false);
            yield return (nameof(Password), true);
        }

        public override IEnumerable<Variable> ContributeVariables()
        {
            yield return new(SpecialVariables.Account.Username, Username);
            // A null password yields an empty sensitive variable rather than a null dereference;
            // Username is passed through even when null.
            yield return new(SpecialVariables.Account.Password, Password?.Value ?? string.Empty,
                VariableType.Sensitive);
        }

        /// <summary>
        /// Null fields become empty strings, so the credential never holds nulls.
        /// </summary>
        public override Credentials GetCredential() => new(Username ?? string.Empty, Password?.Value ?? string.Empty);

        public override IEnumerable<Variable> ExpandVariable(Variable variable)
        {
            if (variable.Type != ExpandsVariableType)
            {
                throw new InvalidOperationException($"Can only expand variables for type {ExpandsVariableType}");
            }

            yield return new(variable.Name + ".Username", Username);
            // Here the SensitiveString object itself is passed, whereas ContributeVariables passes
            // its Value.
            yield return new(variable.Name + ".Password", Password);
        }
    }

    public class UsernamePasswordAccountResource : AccountDetailsResource
    {
        /// <summary>
        /// Password starts as a new SensitiveValue, so the resource has a non-null password until a
        /// caller replaces it.
        /// </summary>
        public UsernamePasswordAccountResource()
        {
            Password = new SensitiveValue();
        }

        public override AccountType AccountType => AccountTypes.UsernamePasswordAccountType;
        
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Please provide a username.")]
        public string Username { get; set; }

        public SensitiveValue Password { get; set; }
    }
}
