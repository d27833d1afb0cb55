/*
 * Holds the name constant for the Insights schema.
 */
namespace Octopus.Core.Model
{
    public class Schemas
    {
        public const string Insights = "Insights";

        public Schemas()
        {
        }
    }
}
