/*
 * Holds a license's name and URL as two settable strings.
 */
namespace Octopus.Core.Resources.Swagger
{
    public class License
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
