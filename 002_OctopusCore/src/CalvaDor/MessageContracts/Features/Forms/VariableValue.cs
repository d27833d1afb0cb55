/*
 * A control that takes a string value together with a label, description, required flag and
 * display settings. A given value is trimmed: " 8080 " becomes "8080".
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Forms
{
    public class VariableValue : Control
    {
        public VariableValue(string name, string label, string description, bool required, IDictionary<string, string> displaySettings)
        {
            // With no name given, the label doubles as the name; for example name null and label
            // "Port" gives Name "Port".
            Name = name ?? label;
            Label = label;
            Description = description;
            Required = required;
            DisplaySettings = displaySettings;
        }

        public override FormElementControlType Type => FormElementControlType.VariableValue;

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool Required { get; }
        public IDictionary<string, string> DisplaySettings { get; }

        public override object CoerceValue(string value)
        {
            return value.Trim();
        }

        public override Type GetNativeValueType()
        {
            return typeof (string);
        }
    }
}
