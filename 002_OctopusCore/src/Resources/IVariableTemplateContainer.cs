/*
 * Resource that holds a list of ActionTemplateParameterResource templates.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    public interface IVariableTemplateContainer
    {
        List<ActionTemplateParameterResource> Templates { get; }
    }
}
