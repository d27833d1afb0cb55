/*
 * Converts lists of extension settings for import, export and audit by deep-cloning each element,
 * so the returned list shares no mutable state with its input. The non-generic cloner copies
 * ExtensionId as is and rebuilds Values through a JSON serialize-then-deserialize round trip.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model
{
    public sealed class ExtensionSettingsValuesAuditExportConverter : IExportablePropertyConverter<IReadOnlyList<ExtensionSettingsValues>, List<ExtensionSettingsValues>>,
        IAuditablePropertyConverter<IReadOnlyList<ExtensionSettingsValues>, List<ExtensionSettingsValues>>
    {
        /// <summary>
        /// Import, Export and Audit have the same body; each returns a new List, and LINQ's Select
        /// throws ArgumentNullException on a null input list.
        /// </summary>
        public static IReadOnlyList<ExtensionSettingsValues> Import(List<ExtensionSettingsValues> input) => input.Select(ExtensionSettingsValuesCloner.DeepClone).ToList();

        public static List<ExtensionSettingsValues> Export(IReadOnlyList<ExtensionSettingsValues> input) => input.Select(ExtensionSettingsValuesCloner.DeepClone).ToList();

        public static List<ExtensionSettingsValues> Audit(IReadOnlyList<ExtensionSettingsValues> input) => input.Select(ExtensionSettingsValuesCloner.DeepClone).ToList();
    }

    [DefaultDeepCloner]
    class ExtensionSettingsValuesCloner : IDeepCloner<ExtensionSettingsValues>
    {
        public static ExtensionSettingsValues DeepClone(ExtensionSettingsValues input)
        {
            return new ExtensionSettingsValues
            {
                ExtensionId = input.ExtensionId,
                Values = input.Values == null ? null : JsonConvert.DeserializeObject(JsonConvert.SerializeObject(input.Values))
            };
        }
    }
}
