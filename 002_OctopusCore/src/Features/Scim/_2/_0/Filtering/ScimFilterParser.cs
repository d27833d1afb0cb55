/*
 * Recursive-descent parser that turns a SCIM filter string into a tree of comparison, unary and
 * binary logical nodes. A single cursor, pos, advances through the input, and each Parse helper
 * starts where the previous one stopped, so the call order matters. Errors are plain exceptions,
 * which ScimFilterNode.Parse wraps as InvalidScimFilterException.
 */
using System;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public class ScimFilterParser(string input)
{
    const int MaxFilterLength = 100;
    private int pos;

    public ScimFilterNode Parse()
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new Exception("No filter was specified");
        // Inputs longer than MaxFilterLength are refused before parsing starts, which also bounds
        // how deep the recursion can go.
        if (input.Length > MaxFilterLength)
            throw new Exception($"Filter exceeds maximum length of {MaxFilterLength} characters");

        var result = ParseExpression();
        SkipWhitespace();
        // Anything left after the expression, e.g. a stray ')', fails rather than being silently
        // ignored.
        if (pos < input.Length)
            throw new Exception("Unexpected input at end of filter");
        return result;
    }

    private ScimFilterNode ParseExpression()
    {
        var left = ParseTerm();
        // and and or share one precedence level and fold leftwards, so a or b and c parses as (a
        // or b) and c.
        for (;;)
        {
            SkipWhitespace();
            // PeekWord reads a whole run of letters, so a following word like "android" is not
            // taken for and.
            var binLogicalOperatorStr = PeekWord();
            if (!ScimFilterOperators.TryGetLogicalBinaryOperator(binLogicalOperatorStr, out var binaryOperator))
                break;
            pos += binLogicalOperatorStr.Length;
            var right = ParseTerm();
            left = new ScimLogicalBinaryNode(binaryOperator, left, right);
        }

        return left;
    }

    private ScimFilterNode ParseTerm()
    {
        SkipWhitespace();
        var unaryLogicalOperatorStr = PeekWord();
        // The same whole-word rule means an attribute named notes is parsed as a comparison, not
        // as not applied to es.
        if (ScimFilterOperators.TryGetLogicalUnaryOperator(unaryLogicalOperatorStr, out var unaryOperator))
        {
            pos += unaryLogicalOperatorStr.Length;
            var operand = ParseTerm();
            return new ScimLogicalUnaryNode(unaryOperator, operand);
        }

        // A parenthesised group restarts at ParseExpression and must end with ')'.
        if (Peek() == '(')
        {
            pos++;
            var expr = ParseExpression();
            Expect(')');
            return expr;
        }

        return ParseComparison();
    }

    private ScimComparisonNode ParseComparison()
    {
        var attr = ParseIdentifier();
        SkipWhitespace();
        var op = ParseComparisonOperator();
        string? value;
        // pr takes no value, so the cursor stays just after the operator.
        if (op == ScimComparisonOperator.Present)
        {
            // No value to parse
            value = null;
        }
        else
        {
            SkipWhitespace();
            value = ParseValue();
        }
        return new ScimComparisonNode(attr, op, value);
    }

    private string ParseIdentifier()
    {
        SkipWhitespace();
        var start = pos;
        // Identifiers allow letters, digits, '.' and '_', so dotted paths like name.givenName are
        // read whole.
        while (pos < input.Length && (char.IsLetterOrDigit(input[pos]) || input[pos] == '.' || input[pos] == '_'))
            pos++;
        return input.Substring(start, pos - start);
    }

    private ScimComparisonOperator ParseComparisonOperator()
    {
        string operatorStr = PeekWord();

        // An empty word means the next character is not a letter, e.g. a quote directly after the
        // attribute.
        if (operatorStr == "")
        {
            throw new Exception($"Expected comparison operator at position {pos}");
        }

        if (ScimFilterOperators.TryGetComparisonOperator(operatorStr, out var comparisonOperator))
        {
            pos += operatorStr.Length;
            return comparisonOperator;
        }
        throw new Exception($"Unknown comparison operator '{operatorStr}' at position {pos}");
    }

    private string ParseValue()
    {
        SkipWhitespace();
        if (input[pos] == '"')
        {
            var start = pos;
            pos++; // skip opening quote
            while (pos < input.Length)
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                if (input[pos] == '\\')
                {
                    pos++;
                }
                else if (input[pos] == '"')
                    break;
                pos++;
            }
            if (pos >= input.Length) // didn't find closing quote
                throw new Exception($"Unterminated string at position {pos}");
            
            var end = pos;
            // The slice keeps both quotes, so JSON deserialisation decodes escapes such as \" and
            // \\ into the returned value.
            var value = JsonConvert.DeserializeObject<string>(input.Substring(start, end - start + 1));
            value ??= "";
            pos++; // skip closing quote

            return value;
        }
        // If not quoted, treat as identifier (e.g., true/false)
        return ParseIdentifier();
    }

    private void SkipWhitespace()
    {
        while (pos < input.Length && char.IsWhiteSpace(input[pos]))
            pos++;
    }

    /// <summary>
    /// Returns '\0' past the end so callers can peek without a bounds check.
    /// </summary>
    private char Peek() => pos < input.Length ? input[pos] : '\0';

    private string PeekWord()
    {
        var i = pos;
        while (i < input.Length && char.IsLetter(input[i]))
        {
            i++;
        }

        var word = input.Substring(pos, i - pos);
        return word;
    }

    private void Expect(char c)
    {
        SkipWhitespace();
        if (pos >= input.Length || input[pos] != c)
            throw new Exception($"Expected '{c}' at position {pos}");
        pos++;
    }
}
