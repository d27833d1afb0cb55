/*
 * Carries a templated project's parameter values as a string-keyed map, created empty so lookups
 * and additions need no null check.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class TemplatedProjectParameterValuesResource
    {
        public TemplatedProjectParameterValuesResource()
        {
            ParameterValues = new Dictionary<string, PropertyValueResource>();
        }
        
        public Dictionary<string, PropertyValueResource> ParameterValues { get; set; }
    }
}
