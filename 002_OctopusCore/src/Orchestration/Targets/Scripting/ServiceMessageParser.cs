using System;
using System.Text;
using System.Text.RegularExpressions;
using CalvaDor.Orchestration.Targets.Scripting;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    /// <summary>
    /// Splits a script's output into plain text and service messages of the form
    /// ##octopus[name key='base64' key2="base64"]. Each Append is one piece of output (a line); text
    /// outside a message goes to the output callback at once. A message may span several appends:
    /// until its closing ']' arrives the parser stays InMessage and keeps the text in the state's
    /// buffer, so a parser rebuilt from saved state carries on. Flush hands an unfinished message
    /// back as plain text.
    /// </summary>
    public class ServiceMessageParser
    {
        const string MessageStart = "##octopus[";
        static readonly Regex Property = new Regex(@"([\w\-.]+)\s*=\s*(['""])(.*?)\2", RegexOptions.Compiled | RegexOptions.Singleline);

        public enum State
        {
            Default,
            InMessage
        }

        readonly Action<string> output;
        readonly Action<ServiceMessage> serviceMessage;
        readonly ServiceMessageParserState state;

        public ServiceMessageParser(Action<string> output, Action<ServiceMessage> serviceMessage)
            : this(output, serviceMessage, new ServiceMessageParserState())
        {
        }

        public ServiceMessageParser(Action<string> output, Action<ServiceMessage> serviceMessage, ServiceMessageParserState state)
        {
            this.output = output;
            this.serviceMessage = serviceMessage;
            this.state = state;
        }

        public void Append(string text)
        {
            if (text == null)
                return;

            var rest = text;
            while (true)
            {
                if (state.State == State.InMessage)
                {
                    var end = rest.IndexOf(']');
                    if (end < 0)
                    {
                        state.Buffer.Append(rest);
                        return;
                    }

                    state.Buffer.Append(rest, 0, end);
                    var body = state.Buffer.ToString();
                    state.Buffer.Clear();
                    state.State = State.Default;
                    serviceMessage(Parse(body));
                    rest = rest.Substring(end + 1);
                    if (rest.Length == 0)
                        return;
                    continue;
                }

                var start = rest.IndexOf(MessageStart, StringComparison.Ordinal);
                if (start < 0)
                {
                    output(rest);
                    return;
                }

                var before = rest.Substring(0, start);
                if (!string.IsNullOrWhiteSpace(before))
                    output(before);
                state.State = State.InMessage;
                state.Buffer.Clear();
                rest = rest.Substring(start + MessageStart.Length);
            }
        }

        /// <summary>An unfinished message is written out as the text it was.</summary>
        public void Flush()
        {
            if (state.State != State.InMessage)
                return;

            var text = MessageStart + state.Buffer;
            state.Buffer.Clear();
            state.State = State.Default;
            output(text);
        }

        static ServiceMessage Parse(string body)
        {
            body = body.Trim();
            var nameEnd = 0;
            while (nameEnd < body.Length && !char.IsWhiteSpace(body[nameEnd]))
                nameEnd++;

            var message = new ServiceMessage(body.Substring(0, nameEnd));
            foreach (Match property in Property.Matches(body.Substring(nameEnd)))
                message.Properties[property.Groups[1].Value] = Decode(property.Groups[3].Value);
            return message;
        }

        static string Decode(string value)
        {
            var bytes = new byte[value.Length];
            return Convert.TryFromBase64String(value, bytes, out var written)
                ? Encoding.UTF8.GetString(bytes, 0, written)
                : value;
        }
    }
}
