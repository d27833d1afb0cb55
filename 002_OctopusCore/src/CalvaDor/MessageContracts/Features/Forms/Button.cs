/*
 * Holds one form button's display text, type, submitted value and cancel flag, all set once in the
 * constructor.
 */
using System;

namespace CalvaDor.MessageContracts.Features.Forms
{
    public class Button
    {
        /// <summary>
        /// Value defaults to the text, so Button("Save") submits "Save".
        /// </summary>
        public Button(string text, ButtonType type, string value = null, bool isCancelButton = false)
        {
            // Text is required because it is both shown and used as the fallback value; an empty
            // string passes.
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            Value = value ?? text;
            Text = text;
            Type = type;
            IsCancelButton = isCancelButton;
        }

        public string Text { get; private set; }
        /// <summary>
        /// Typed as object, but the constructor only ever stores a string here.
        /// </summary>
        public object Value { get; private set; }
        public ButtonType Type { get; private set; }
        public bool IsCancelButton { get; private set; }
    }
}
