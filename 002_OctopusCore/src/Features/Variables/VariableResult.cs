/*
 * Outcome of parsing prompted variables, created only through Success or Fail because the
 * constructor and setters are private.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.Variables;

public class VariableResult
{
    public bool Succeeded { get; private set; }
    public string Message { get; private set; }
    public Dictionary<string, string> VariableDict { get; private set; }

    /// <summary>
    /// Fail results leave VariableDict as this empty dictionary rather than null; Success replaces
    /// it with the caller's dictionary.
    /// </summary>
    VariableResult()
    {
        Message = null;
        VariableDict = new Dictionary<string, string>();
    }

    public static VariableResult Success(Dictionary<string, string> variableDict)
    {
        return new VariableResult { VariableDict = variableDict, Succeeded = true };
    }

    public static VariableResult Fail(string message)
    {
        return new VariableResult { Message = message, Succeeded = false};
    }
}
