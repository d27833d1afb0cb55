using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Nevermore.Mapping;
using Octopus.Core.Model.Variables;
using Octopus.Core.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Environments
{
    [Description("Environment")]
    public class DeploymentEnvironment : IContributeVariables, IDocument, IHaveDataVersion, IHaveSpace, ICanBeFullTableCached
    {
        /// <summary>
        /// Used when deserialising. A null description becomes an empty string, and the sort order
        /// starts at 0.
        /// </summary>
        [JsonConstructor]
        DeploymentEnvironment(string spaceId, string name, string description)
        {
            SpaceId = spaceId;
            Name = name;
            Description = description ?? string.Empty;
            SortOrder = 0;
        }

        /// <summary>
        /// Used by the mapper when loading rows. It leaves space, name and description unset until
        /// mapped values are applied.
        /// </summary>
        [MappingConstructor]
        private DeploymentEnvironment() : this(null, null)
        { }
        
        public DeploymentEnvironment(string spaceId, string name) : this(spaceId, name, null)
        {
        }
    
        public virtual string Id { get; protected set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }

        /// <summary>
        /// Indicates whether any failures during deployment for a release to this environment
        /// will trigger a task interruption; allowing the deployment to be paused,
        /// and manual intervention by an authorised user to retry any failed steps or to fail the deployment
        /// </summary>
        public bool UseGuidedFailure { get; set; }
        /// <summary>
        /// Indicates whether targets in this environment can be added to Octopus dynamically
        /// rather than preconfigured by a user
        /// </summary>
        public bool AllowDynamicInfrastructure { get; set; }
        public string SpaceId { get; set; }
        /// <summary>
        /// Kept out of the serialised JSON.
        /// </summary>
        [JsonIgnore]
        public byte[] DataVersion { get; }

        /// <summary>
        /// Exposes the environment's id, name and sort order as special variables.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Environment.Id, Id, false);
            variables.Add(SpecialVariables.Environment.Name, Name, false);
            // Invariant culture keeps the text the same whatever the server locale is.
            variables.Add(SpecialVariables.Environment.SortOrder, SortOrder.ToString(CultureInfo.InvariantCulture));
        }
    }
    
    public class DeploymentEnvironmentMap : DocumentMap<DeploymentEnvironment>
        {
            public DeploymentEnvironmentMap()
            {
                // Environment ids start with this prefix.
                IdPrefix = "Environments";
                Column(m => m.Name);
                Column(m => m.SortOrder);
                Column(m => m.SpaceId);
                // The same name may be reused in a different space, but not twice within one
                // space.
                Unique("DeploymentEnvironmentNameUniquePerSpace", new [] {"Name", "SpaceId"}, "An environment with this name already exists. Please choose a different name.");
            }
        }
}
