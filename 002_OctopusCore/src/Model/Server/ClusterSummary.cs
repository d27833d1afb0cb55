/*
 * Declares three persistable types that each carry only a get-only string Id, which no constructor
 * in these classes assigns.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class ClusterSummary : ICanBePersisted, IId
    {
        public string Id { get; }
    }

    public class ExtensionsInfo : ICanBePersisted, IId
    {
        public string Id { get; }
    }

    public class NsbEndpointManagement : ICanBePersisted, IId
    {
        public string Id { get; }
    }
}
