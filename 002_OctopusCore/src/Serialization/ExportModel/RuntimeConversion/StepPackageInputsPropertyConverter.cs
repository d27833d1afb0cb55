/*
 * Converts step package inputs to and from a plain JSON object for export, deep-cloning in both
 * directions so the result shares no JSON nodes with its source, and mapping null to null.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.ExportModel.RuntimeConversion
{
    public class StepPackageInputsPropertyConverter : IExportablePropertyConverter<StepPackageInputs, JObject>
    {
        public static StepPackageInputs Import(JObject input)
        {
            if (input is null)
            {
                return null;
            }
            else
            {
                var mappedInput = (JObject)input.DeepClone();
                return new StepPackageInputs(mappedInput);
            }
        }

        public static JObject Export(StepPackageInputs input)
        {
            // A null input falls through the null-conditional to null.
            var mappedInput = (JObject)input?.DeepClone().Value;
            if (mappedInput is null)
            {
                mappedInput = null;
            }

            return mappedInput;
        }
    }
}
