using System;

namespace Octopus.Core.Resources.Forms
{
    public class Button
    {
        /// <summary>
        /// Value defaults to the text, so Button("Save") submits "Save".
        /// </summary>
        public Button(string text, string value = null, bool requiresConfirmation = false)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            Value = value ?? text;
            Text = text;
            RequiresConfirmation = requiresConfirmation;
        }

        public string Text { get; private set; }
        public object Value { get; private set; }
        public bool RequiresConfirmation { get; private set; }
    }
}
