/*
 * Holds a settable Name and nothing else.
 */
namespace Octopus.Core.Model
{
    public class NameOnly
    {
        public string Name { get; set; }
    }
}
