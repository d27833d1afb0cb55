/*
 * A named template parameter with a variable name and string display settings.
 */
using System.Collections.Generic;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public interface ITemplateParameter : INamed
    {
        string VariableName { get; }
        IDictionary<string, string> DisplaySettings { get; }
    }
}
