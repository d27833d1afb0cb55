/*
 * Pairs a template's parameter definitions with a string-keyed dictionary of chosen values. The
 * public constructor stores both references as given, and the protected empty one leaves them
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateParametersResource
    {
        /// <summary>
        /// default constructor for serialization.
        /// </summary>
        protected ProjectTemplateParametersResource()
        {
        }

        public ProjectTemplateParametersResource(IList<ProjectTemplateParameterResource> parameters,
            Dictionary<string, PropertyValueResource> parameterValues)
        {
            Parameters = parameters;
            ParameterValues = parameterValues;
        }

        public IList<ProjectTemplateParameterResource> Parameters { get; set; }
        public Dictionary<string, PropertyValueResource> ParameterValues { get; set; }
    }
}
