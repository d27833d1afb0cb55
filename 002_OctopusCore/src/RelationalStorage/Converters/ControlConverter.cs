/*
 * Gives the inherited-class converter base a fixed table from FormElementControlType values to
 * Control subclasses, so form controls can be stored and read back as their concrete types.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Forms;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class ControlConverter : InheritedClassConverter<Control, FormElementControlType>
    {
        /// <summary>
        /// The table is static and shared by all instances; a control type that is not listed here
        /// has no subtype to map to.
        /// </summary>
        static readonly IDictionary<FormElementControlType, Type> Mappings = new Dictionary<FormElementControlType, Type>
        {
            { FormElementControlType.CheckBox, typeof(Checkbox) },
            { FormElementControlType.TextArea, typeof(TextArea) },
            { FormElementControlType.Paragraph, typeof(Paragraph) },
            { FormElementControlType.SubmitButtonGroup, typeof(SubmitButtonGroup) },
            { FormElementControlType.VariableValue, typeof(VariableValue) }
        };

        protected override IDictionary<FormElementControlType, Type> DerivedTypeMappings => Mappings;

        /// <summary>
        /// nameof(Type) yields the plain string "Type", so the discriminating property is named
        /// Type.
        /// </summary>
        protected override string TypeDesignatingPropertyName => nameof(Type);
    }
}
