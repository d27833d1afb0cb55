/*
 * Tells the shared inherited-class converter how to pick a concrete form control class during JSON
 * handling. It supplies a map from each form element control type to its class and names "Type" as
 * the property that carries that value.
 */
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Forms;

namespace Octopus.Core.Serialization.Resources;

public class ControlConverter : InheritedClassConverter<Control, FormElementControlType>
{
    /// <summary>
    /// Five control types are mapped; note that Submit maps to SubmitButtonGroup rather than a
    /// class of the same name.
    /// </summary>
    static readonly IDictionary<FormElementControlType, Type> mappings = new Dictionary<FormElementControlType, Type>
    {
        {FormElementControlType.Checkbox, typeof(Checkbox)},
        {FormElementControlType.TextArea, typeof(TextArea)},
        {FormElementControlType.Paragraph, typeof(Paragraph)},
        {FormElementControlType.Submit, typeof(SubmitButtonGroup)},
        {FormElementControlType.VariableValue, typeof(VariableValue)}
    };

    protected override IDictionary<FormElementControlType, Type> DerivedTypeMappings => mappings;
    protected override string TypeDesignatingPropertyName => "Type";
}
