/*
 * Converts exported template lists to and from the domain form, cloning each parameter in both
 * directions so the two sides never share parameter instances; a null list makes Select throw.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Variables
{
    class TemplatesPropertyConverter : IExportablePropertyConverter<IReadOnlyList<ActionTemplateParameter>, List<ActionTemplateParameter>>
    {
        public static IReadOnlyList<ActionTemplateParameter> Import(List<ActionTemplateParameter> input)
        {
            return input.Select(p => p.DeepClone()).ToList();
        }

        public static List<ActionTemplateParameter> Export(IReadOnlyList<ActionTemplateParameter> input)
        {
            return input.Select(p => p.DeepClone()).ToList();
        }
    }
}
