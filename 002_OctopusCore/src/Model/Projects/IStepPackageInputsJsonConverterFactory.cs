/*
 * Builds Newtonsoft JSON converters for step package inputs using the given master key encryption.
 */
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.Model.Projects
{
    public interface IStepPackageInputsJsonConverterFactory
    {
        JsonConverter[] CreateStepPackageInputsJsonConverters(IMasterKeyEncryption encryption);
    }
}
