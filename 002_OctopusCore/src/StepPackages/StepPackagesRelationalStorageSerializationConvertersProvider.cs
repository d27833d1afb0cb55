/*
 * Exposes the step package input JSON converters to relational storage serialization. It forwards
 * the master key encryption to the converter factory, which builds the converters.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.StepPackages
{
    public class StepPackagesRelationalStorageSerializationConvertersProvider : IRelationalStorageSerializationConvertersProvider
    {
        private readonly IStepPackageInputsJsonConverterFactory jsonConverterFactory;

        public StepPackagesRelationalStorageSerializationConvertersProvider(IStepPackageInputsJsonConverterFactory jsonConverterFactory)
        {
            this.jsonConverterFactory = jsonConverterFactory;
        }

        /// <summary>
        /// The encryption instance is passed straight through to the factory, and whatever
        /// converters it builds are returned unchanged.
        /// </summary>
        public IEnumerable<JsonConverter> GetConverters(IMasterKeyEncryption masterKeyEncryption)
        {
            return jsonConverterFactory.CreateStepPackageInputsJsonConverters(masterKeyEncryption);
        }
    }
}
