/*
 * Holds the machine's endpoint, health, architecture and container flag, stored together as a
 * single JSON column. The copy constructor deep-clones the two object members and copies the two
 * simple values, so a clone shares no endpoint or health instance with its source.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines
{
    [GenerateIDeepCloneable]
    public abstract partial class JsonColumn : IDeepCloneable<JsonColumn>
    {
        protected JsonColumn() { }

        protected JsonColumn(JsonColumn source)
        {
            Endpoint = source.Endpoint?.DeepClone();
            Health = source.Health?.DeepClone();
            Architecture = source.Architecture;
            IsRunningInContainer = source.IsRunningInContainer;
        }

        public Endpoint? Endpoint { get; set; }

        [ExportSkipped]
        public MachineHealth? Health { get; set; }

        /// <summary>
        /// Defaults to the unknown marker so that architecture checks never see null.
        /// </summary>
        public string Architecture { get; set; } = OperatingSystemDetails.UnknownValue;
        public bool? IsRunningInContainer { get; set; }
        public abstract JsonColumn DeepClone();
    }
}
