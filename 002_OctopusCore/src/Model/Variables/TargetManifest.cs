/*
 * Packages the variables chosen for one action on one target together with an encryption key. The
 * variables come out as Octostache dictionaries, either all at once or split into sensitive and
 * non-sensitive sets. The full and non-sensitive sets also get a computed list of targeted roles;
 * the sensitive set does not. A key passed by the caller is kept, otherwise a random one is made.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Core.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Core.Model.Variables
{
    public class TargetManifest
    {
        public TargetManifest(VariableCollection variables) : this(variables, null)
        {
        }
        
        public TargetManifest(VariableCollection variables, string encryptionKey)
        {
            this.VariableCollection = variables;
            // A random key is 16 bytes from the cryptographic generator, which Base64 encodes to
            // 24 characters.
            this.EncryptionKey = encryptionKey ?? RandomString(16);
        }

        public string EncryptionKey { get; private set; }
        public VariableCollection VariableCollection { get; private set; }
        public VariableDictionary GetVariables()
        {
            var variables = ToDictionary(this.VariableCollection);
            AddTargetRoles(variables);
            return variables;
        }

        public IActionAndTargetScopedVariables GetReadOnlyVariables() => new ActionAndTargetScopedVariables(GetVariables());

        public VariableDictionary GetSensitiveVariables()
        {
            var variables = ToDictionary(this.VariableCollection.Where(v => v.IsSensitive));
            return variables;
        }

        public VariableDictionary GetInsensitiveVariables()
        {
            var variables = ToDictionary(this.VariableCollection.Where(v => !v.IsSensitive));
            AddTargetRoles(variables);
            return variables;
        }

        public bool HasSensitiveVariables => this.VariableCollection.Any(v => v.IsSensitive);

        /// <summary>
        /// Writes the roles found in both the action's target roles and the machine's roles into
        /// the targeted-roles variable, reading both as comma-separated lists; for example,
        /// "web,db" and "web,cache" give "web".
        /// </summary>
        private static void AddTargetRoles(VariableDictionary variables)
        {
            var roles = new CalvaDor.MessageContracts.ReferenceCollection(variables.GetStrings(SpecialVariables.Action.TargetRoles));
            var machineRoles = new CalvaDor.MessageContracts.ReferenceCollection(variables.GetStrings(SpecialVariables.Machine.Roles));
            var intersectionRoles = new CalvaDor.MessageContracts.ReferenceCollection(roles.Intersect(machineRoles));
            variables.SetStrings(SpecialVariables.Tentacle.CurrentDeployment.TargetedRoles, intersectionRoles);
        }

        /// <summary>
        /// Variables are set in order, so when two share a name the later value wins.
        /// </summary>
        static VariableDictionary ToDictionary(System.Collections.Generic.IEnumerable<VariableDeclaration> variables)
        {
            var dictionary = new VariableDictionary();
            foreach (var variable in variables)
            {
                dictionary.Set(variable.Name, variable.Value);
            }

            return dictionary;
        }
        
        static string RandomString(int byteSize)
        {
            var bytes = new byte[byteSize];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes);
        }
    }
}
