/*
 * Defines the kinds of process template parameter value as a string tiny type with four named
 * instances: String, Sensitive, Project and Package.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProcessTemplateUsageParameterValueType : CaseInsensitiveStringTinyType
    {
        private const string StringValue = "String";
        private const string SensitiveValue = "Sensitive";
        private const string ProjectValue = "Project";
        private const string PackageValue = "Package";

        /// <summary>
        /// The conversion in ProcessTemplateUsageResource compares a value's Type against String
        /// and Project with ==.
        /// </summary>
        public static ProcessTemplateUsageParameterValueType String = new ProcessTemplateUsageParameterValueType(StringValue);
        public static ProcessTemplateUsageParameterValueType Sensitive = new ProcessTemplateUsageParameterValueType(SensitiveValue);
        public static ProcessTemplateUsageParameterValueType Project = new ProcessTemplateUsageParameterValueType(ProjectValue);
        public static ProcessTemplateUsageParameterValueType Package = new ProcessTemplateUsageParameterValueType(PackageValue);

        /// <summary>
        /// Because the constructor is private, no values other than these four can be created
        /// outside this class.
        /// </summary>
        private ProcessTemplateUsageParameterValueType(string value) : base(value)
        {
        }
    }
}
