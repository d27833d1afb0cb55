/*
 * Writes system log events into a WPF TextBox, one line per message plus one for any attached
 * error, and lets callers clear it from any thread.
 */
using System;
using System.Windows.Controls;
using Octopus.Shared.Diagnostics;

namespace Octopus.Manager.Server.Infrastructure
{
    public class TextBoxLogger : SystemLog
    {
        readonly TextBox textBox;

        public TextBoxLogger(TextBox textBox)
            : base(null)
        {
            this.textBox = textBox;
        }

        public void Clear()
        {
            if (textBox.Dispatcher.CheckAccess())
            {
                textBox.Clear();
                textBox.ScrollToEnd();
                return;
            }

            textBox.Dispatcher.Invoke(new Action(Clear));
        }

        protected override void WriteEvent(LogEvent logEvent)
        {
            var line = logEvent.MessageText;
            // Categories whose numeric value is above 200 are prefixed with their name, as in
            // "<Category>: text"; at 200 or below only the text is shown.
            if ((int) logEvent.Category > 200)
            {
                line = logEvent.Category + ": " + logEvent.MessageText;
            }

            WriteLine(line);

            if (logEvent.Error != null)
            {
                WriteLine(logEvent.Error.ToString());
            }
        }

        /// <summary>
        /// Nothing is buffered, because each line goes straight to the text box.
        /// </summary>
        public override void Flush()
        {
        }

        public override bool IsEnabled(Octopus.Diagnostics.LogCategory category)
        {
            // We do not want to hide any log messages at the textbox level
            return true;
        }

        void WriteLine(string line)
        {
            if (textBox.Dispatcher.CheckAccess())
            {
                textBox.AppendText(line);
                textBox.AppendText(Environment.NewLine);
                textBox.ScrollToEnd();
            }
            else
            {
                // Off the UI thread the write is queued without blocking and repeats this call
                // there, where CheckAccess passes; Clear instead waits with Invoke.
                textBox.Dispatcher.BeginInvoke(new Action(() => WriteLine(line)));
            }
        }
    }
}
