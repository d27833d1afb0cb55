/*
 * Models a deployment environment document and publishes its id, name and sort order into a
 * deployment's variable dictionary, under both the current and the legacy variable names.
 */
using System.Globalization;
using Octopus.Shared.Contracts;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class DeploymentEnvironment : IContributeVariables
    {
        public static string Any = "DeploymentEnvironments-*";

        public DeploymentEnvironment(string name) : this(name, null)
        {
        }

        [JsonConstructor]
        public DeploymentEnvironment(string name, string description)
        {
            // A null or empty name is rejected; a null description becomes an empty string.
            Guard.ArgumentNotNullOrEmpty(name, "name");

            Name = name;
            Description = description ?? string.Empty;

            SortOrder = 0;
        }

        public string Id { get; protected set; }

        public string Name { get; set; }
        public string Description { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// Returns a new placeholder on every access, with a null Id, for references to an
        /// environment that no longer exists.
        /// </summary>
        public static DeploymentEnvironment Deleted
        {
            get { return new DeploymentEnvironment("(Deleted)") { Id = null, Description = "This environment no longer exists" }; }
        }

        public void ContributeVariables(VariableDictionary variables)
        {
#pragma warning disable 612,618
            variables.Set(SpecialVariables.Environment.LegacyEnvironmentName, Name);
            variables.Set(SpecialVariables.Environment.LegacyEnvironmentId, Id);
#pragma warning restore 612,618

            variables.Set(SpecialVariables.Environment.Id, Id);
            variables.Set(SpecialVariables.Environment.Name, Name);
            // Invariant culture keeps the number's text the same whatever the machine's locale.
            variables.Set(SpecialVariables.Environment.SortOrder, SortOrder.ToString(CultureInfo.InvariantCulture));
        }
    }
}
