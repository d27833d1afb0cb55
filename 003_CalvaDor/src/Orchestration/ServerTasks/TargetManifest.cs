/*
 * Holds a target's variable collection with a per-manifest encryption key, and produces Octostache
 * variable dictionaries from it. The full and non-sensitive views get a derived targeted-roles
 * variable added; the sensitive view does not. When no key is passed in, a random key is generated
 * at construction.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class TargetManifest
    {
        public TargetManifest(VariableCollection variableCollection, SensitiveString encryptionKey = null)
        {
            VariableCollection = variableCollection;
            // With no key given, 16 random bytes are Base64-encoded, which gives a 24-character
            // string ending in "==" padding.
            EncryptionKey = encryptionKey ?? RandomString(16).ToSensitiveString();
        }

        public SensitiveString EncryptionKey { get; }

        public VariableCollection VariableCollection { get; }

        /// <summary>
        /// This value is computed from the collection on each read and is left out of JSON
        /// serialization.
        /// </summary>
        [JsonIgnore]
        public bool HasSensitiveVariables => VariableCollection.Any(v => v.IsSensitive);

        /// <summary>
        /// Builds the full set of variables, sensitive and non-sensitive, and then adds the
        /// targeted roles.
        /// </summary>
        public Octostache.VariableDictionary GetVariables()
        {
            var variableDictionary = VariableCollection.ToVariableDictionary();

            // Add the target roles.
            AddTargetRoles(variableDictionary);

            return variableDictionary;
        }

        public IActionAndTargetScopedVariables GetReadOnlyVariables()
        {
            var variables = GetVariables();
            return new ActionAndTargetScopedVariables(variables);
        }

        /// <summary>
        /// Returns only the sensitive variables, with no targeted roles, so the roles variable
        /// appears only in the full and non-sensitive views.
        /// </summary>
        public Octostache.VariableDictionary GetSensitiveVariables()
        {
            return VariableCollection.Where(v => v.IsSensitive).ToVariableDictionary();
        }

        public Octostache.VariableDictionary GetNonSensitiveVariables()
        {
            var variableDictionary = VariableCollection.Where(v => !v.IsSensitive).ToVariableDictionary();

            AddTargetRoles(variableDictionary);

            return variableDictionary;
        }

        /// <summary>
        /// Writes the roles that appear in both the step's target roles and the machine's roles.
        /// For example, step roles web and db with machine roles web and cache give "web". With no
        /// overlap, an empty list is written.
        /// </summary>
        private static void AddTargetRoles(Octostache.VariableDictionary variables)
        {
            var stepTargetRoles = new ReferenceCollection(variables.GetStrings(SpecialVariables.Action.TargetRoles));
            var machineRoles = new ReferenceCollection(variables.GetStrings(SpecialVariables.Machine.Roles));
            var targetedRoles = new ReferenceCollection(stepTargetRoles.Intersect(machineRoles));
            variables.SetStrings(SpecialVariables.Tentacle.CurrentDeployment.TargetedRoles, targetedRoles, ",");
        }

        /// <summary>
        /// Uses a cryptographic random source rather than System.Random.
        /// </summary>
        static string RandomString(int byteSize)
        {
            var randomBytes = new byte[byteSize];
            RandomNumberGenerator.Fill(randomBytes);
            return Convert.ToBase64String(randomBytes);
        }
    }
}
