/*
 * A control holding the buttons that submit a form. Its value is the submitted string with outer
 * whitespace trimmed, so " Save " becomes "Save".
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Forms
{
    public class SubmitButtonGroup : Control
    {
        public SubmitButtonGroup(List<Button> buttons)
        {
            // A null list is rejected here, so the constructor always stores a real list.
            if (buttons == null) throw new ArgumentNullException(nameof(buttons));
            Buttons = buttons;
        }

        public override FormElementControlType Type => FormElementControlType.SubmitButtonGroup;

        public List<Button> Buttons { get; private set; }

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
