using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The kind of an element of a process, as its Type property names it: a step, or the use of a
/// process template.
/// </summary>
public class ProcessElementType : CaseInsensitiveStringTinyType
{
    public static readonly ProcessElementType Step = new("Step");
    public static readonly ProcessElementType ProcessTemplateUsage = new("ProcessTemplateUsage");

    public ProcessElementType(string value) : base(value)
    {
    }
}
