/*
 * Holds a templated project's parameter values as string-keyed PropertyValueResource entries. The
 * dictionary starts empty, so callers can add to it without a null check.
 */
using System.Collections.Generic;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace Octopus.Core.Resources.ProjectTemplates.TemplatedProjects
{
    public class TemplatedProjectParameterValuesResource
    {
        public Dictionary<string, PropertyValueResource> ParameterValues { get; set; }

        public TemplatedProjectParameterValuesResource()
        {
            ParameterValues = new Dictionary<string, PropertyValueResource>();
        }
    }
}
