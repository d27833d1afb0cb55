/*
 * Exposes the dynamic worker pool configuration document as a configuration set that is marked
 * hidden. The base class is handed the document store. BuildMappings links the API resource type
 * to the stored document type. GetConfigurationValues reports no values, and IsHidden returns true
 * through IHiddenConfigurationSettings.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.DynamicWorkerPool;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Configuration.DynamicWorkerPool
{
    public class DynamicWorkerPoolConfigurationSettings :
        ConfigurationSettings<DynamicWorkerPoolConfiguration, DynamicWorkerPoolConfigResource, IDynamicWorkerPoolConfigurationStore>,
        IHiddenConfigurationSettings
    {
        public DynamicWorkerPoolConfigurationSettings(IDynamicWorkerPoolConfigurationStore configurationDocumentStore) : base(
            configurationDocumentStore)
        {
        }

        public override IEnumerable<ConfigurationValue> GetConfigurationValues()
        {
            // An empty sequence means this set contributes no key/value entries, even though its
            // document is still mapped through BuildMappings.
            return Enumerable.Empty<ConfigurationValue>();
        }

        public override string Id => DynamicWorkerPoolConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Dynamic Worker Pool";

        public override string Description => "Dynamic worker pool configuration";

        public override void BuildMappings(IResourceMappingsBuilder builder)
        {
            builder.Map<DynamicWorkerPoolConfigResource, DynamicWorkerPoolConfiguration>();
        }

        public bool IsHidden => true;
    }
}
