using System.Text;
using System.Text.RegularExpressions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Orchestration.Targets.Scripting;

/// <summary>
/// Splits script output into plain lines and service messages (##octopus[name key="base64"...]).
/// Each Append ends a plain line; a message that is not closed yet stays in the buffer until a
/// later Append brings its ']'. The buffer and state live in a ServiceMessageParserState, so a
/// parser built again over the same state carries on where the last one stopped.
/// </summary>
public class ServiceMessageParser
{
    const string MessageStart = "##octopus[";

    static readonly Regex PropertyPattern = new("(?<key>[^\\s=\\]]+)\\s*=\\s*(?<quote>['\"])(?<value>.*?)\\k<quote>", RegexOptions.Singleline);

    readonly Action<string> output;
    readonly Action<ServiceMessage> serviceMessage;
    readonly ServiceMessageParserState state;

    public ServiceMessageParser(Action<string> output, Action<ServiceMessage> serviceMessage, ServiceMessageParserState? state = null)
    {
        this.output = output;
        this.serviceMessage = serviceMessage;
        this.state = state ?? new ServiceMessageParserState();
    }

    public enum State
    {
        Default,
        InMessage
    }

    public void Append(string text)
    {
        var buffer = state.Buffer;
        buffer.Append(text);

        while (buffer.Length > 0)
        {
            var current = buffer.ToString();
            if (current.StartsWith(MessageStart, StringComparison.Ordinal))
            {
                var end = current.IndexOf(']', MessageStart.Length);
                if (end < 0)
                {
                    state.State = State.InMessage;
                    return;
                }

                serviceMessage(Parse(current.Substring(MessageStart.Length, end - MessageStart.Length)));
                buffer.Remove(0, SkipLineEnd(current, end + 1));
                state.State = State.Default;
                continue;
            }

            state.State = State.Default;
            var newLine = current.IndexOf('\n');
            if (newLine < 0)
            {
                output(current.TrimEnd('\r'));
                buffer.Clear();
                return;
            }

            output(current.Substring(0, newLine).TrimEnd('\r'));
            buffer.Remove(0, newLine + 1);
        }
    }

    /// <summary>
    /// Releases what is still buffered: an unclosed message is written out as plain text.
    /// </summary>
    public void Flush()
    {
        if (state.Buffer.Length > 0)
            output(state.Buffer.ToString().TrimEnd('\r', '\n'));
        state.Buffer.Clear();
        state.State = State.Default;
    }

    static int SkipLineEnd(string text, int index)
    {
        if (index < text.Length && text[index] == '\r')
            index++;
        if (index < text.Length && text[index] == '\n')
            index++;
        return index;
    }

    static ServiceMessage Parse(string body)
    {
        body = body.Trim();
        var nameEnd = 0;
        while (nameEnd < body.Length && !char.IsWhiteSpace(body[nameEnd]))
            nameEnd++;

        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in PropertyPattern.Matches(body.Substring(nameEnd)))
            properties[match.Groups["key"].Value] = DecodeValue(match.Groups["value"].Value);

        return new ServiceMessage(body.Substring(0, nameEnd), properties);
    }

    /// <summary>
    /// Values are base64 of their UTF-8 bytes (see ServiceMessage.EncodeValue); one that is not
    /// base64 is kept as written.
    /// </summary>
    static string DecodeValue(string value)
    {
        var bytes = new byte[value.Length];
        return Convert.TryFromBase64String(value, bytes, out var written)
            ? Encoding.UTF8.GetString(bytes, 0, written)
            : value;
    }
}
