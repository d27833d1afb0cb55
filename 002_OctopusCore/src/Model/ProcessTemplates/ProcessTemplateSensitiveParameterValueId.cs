/*
 * Guid-backed typed identifier. The parameterless constructor generates a new random Guid on each
 * call.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ProcessTemplates;

public class ProcessTemplateSensitiveParameterValueId : GuidTinyType
{
    public ProcessTemplateSensitiveParameterValueId(Guid value)
        : base(value)
    {
    }

    public ProcessTemplateSensitiveParameterValueId()
        : base(Guid.NewGuid())
    {
    }
}
