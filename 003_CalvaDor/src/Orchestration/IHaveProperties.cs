/*
 * Gives a type a settable PropertiesDictionary.
 */
using Octopus.Core.Model;
using Octopus.Variables;

namespace CalvaDor.Orchestration
{
    public interface IHaveProperties
    {
        PropertiesDictionary Properties { get; set; }
    }
}
